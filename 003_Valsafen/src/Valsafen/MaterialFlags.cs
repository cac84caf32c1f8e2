namespace Valsafen
{
    public enum NormalsMode
    {
        /// <summary>Normals are computed from the triangles.</summary>
        Recalculated,

        /// <summary>The model file's vertex normals are used, when it has them.</summary>
        OriginalVertexNormals,
    }

    /// <summary>
    /// How the loader builds the meshes of a model.
    /// </summary>
    public class MaterialFlags
    {
        public NormalsMode normals;
    }
}
