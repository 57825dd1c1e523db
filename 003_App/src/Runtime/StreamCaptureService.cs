namespace App.Runtime;

public static class StreamCaptureService
{
    public static class AppPaths
    {
        /// <summary>
        /// The program's app-data folder ("Client" under the user's application data): settings, Logs
        /// and bundled tools live here.
        /// </summary>
        public static string Directory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Client");
    }
}
