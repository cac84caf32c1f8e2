/*
 * JSON response shapes for Newtonsoft.Json with a code, a reason and a result, which is one string
 * or a list. [Preserve] keeps the reflection-read members from Unity code stripping.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine.Scripting;

namespace BRARIBEX.Speech
{
    [Preserve]
    class Response
    {
        [Preserve]
        public int Code { get; set; }
        [Preserve]
        public string Reason { get; set; }
        [Preserve]
        public string Result { get; set; }
    }
    [Preserve]
    class ResponseArray
    {
        [Preserve]
        public int Code { get; set; }
        [Preserve]
        public string Reason { get; set; }
        [Preserve]
        public List<string> Result { get; set; }
    }
}
