/*
 * Keeps one static counter shared process-wide; anyone may read it, but only this assembly may set
 * it.
 */
using UnityEngine;

namespace Valsafen
{
    public class GlobalMaterialCount
    {
        private static int _materialCount = 0;
        public static int Count
        {
            get { return _materialCount; }
            internal set { _materialCount = value; }
        }
    }
}
