namespace Valsafen
{
    using System.Threading;
    using UnityEngine;

    /// <summary>
    /// A streamed model as its viewer sees it: where it comes from and the camera it is viewed through.
    /// </summary>
    public class ModelImplementation
    {
        private readonly IDataSource dataSource;
        private readonly string hashCode;
        private readonly string url;
        private readonly CancellationToken cancellationToken;

        public ModelImplementation(IDataSource dataSource, string hashCode, string url, CancellationToken cancellationToken)
        {
            this.dataSource = dataSource;
            this.hashCode = hashCode;
            this.url = url;
            this.cancellationToken = cancellationToken;
        }

        public Camera ViewerCamera { get; set; }

        public Vector3 GetViewerPosition()
        {
            return this.ViewerCamera.transform.position;
        }
    }
}
