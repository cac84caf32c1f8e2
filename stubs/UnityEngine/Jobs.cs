// Stand-in for Unity.Jobs: there is no job scheduler; scheduling a job completes its dependency and then runs
// the job at once on the calling thread, so every handle is already complete.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
                jobData.Execute(i);
            return default;
        }
    }
}
