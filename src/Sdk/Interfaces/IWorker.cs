namespace Plugin.Sdk.Interfaces
{
    /// <summary>A background job that runs repeatedly between Start and Stop.</summary>
    public interface IWorker
    {
        void Start();
        void Stop();
    }
}
