// Stand-in for Unity's AudioSource: a component the speech part only holds a reference to.
namespace UnityEngine
{
    public class AudioSource : Behaviour { }
}
