/*
 * The run's video: the session whose clips the cameras record. BeginSession names the session
 * at the start of each run.
 */
namespace StartlePPI.Video
{
    public static class VideoManager
    {
        public static string SessionName { get; private set; }

        public static void BeginSession(string sessionName)
        {
            SessionName = sessionName;
        }
    }
}
