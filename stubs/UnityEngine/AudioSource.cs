// Stand-in for Unity's AudioSource: the speech part only holds a reference to one.
namespace UnityEngine
{
    public class AudioSource { }
}
