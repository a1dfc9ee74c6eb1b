/*
 * Holds one settable set of values for a window and a session: URL, title, size, form and resize
 * flags, access token, username list and last tray-app event.
 */
namespace RALDATIA.Shared.InterProcess
{
    public class InterProcesArgs
    {
        public string? Url { get; set; }
        public string? Title { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ShowClientForm { get; set; }
        public bool Resizable { get; set; }
        public string AccessToken { get; set; }
        public string UsernameList { get; set; }
        public string LastTrayAppEvent { get; set; }
    }

}
