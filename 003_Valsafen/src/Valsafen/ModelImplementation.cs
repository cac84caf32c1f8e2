namespace Valsafen
{
    using System.Threading;
    using UnityEngine;

    /// <summary>
    /// A streamed model as its viewer sees it: the camera it is viewed through. Of where the model comes from
    /// (its data, hash code and url) nothing is read here.
    /// </summary>
    public class ModelImplementation
    {
        public ModelImplementation(IDataSource dataSource, string hashCode, string url, CancellationToken cancellationToken)
        {
        }

        public Camera ViewerCamera { get; set; }

        public Vector3 GetViewerPosition()
        {
            return this.ViewerCamera.transform.position;
        }
    }
}
