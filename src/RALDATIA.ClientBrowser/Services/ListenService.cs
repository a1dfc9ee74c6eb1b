using RALDATIA.ClientBrowser.DTO;
using RALDATIA.ClientBrowser.Utils;
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;

namespace RALDATIA.ClientBrowser.Services
{
    /// <summary>
    /// Background worker that waits for one message from a companion process over a local named
    /// pipe and keeps the deserialized result.
    /// </summary>
    internal class ListenService : BackgroundWorker
    {
        private NamedPipeClientStream? _pipe;

        public InterProcesDto? InterProcess { get; set; }

        public ListenService()
        {
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            bool exit = false;
            // Loops until one message has been read; every failure to read it is retried after a
            // pause, while a bad JSON payload ends the worker with that error.
            while (!exit)
            {
                try
                {
                    _pipe = new NamedPipeClientStream(".", "garlevik", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
                    // Blocks without a timeout until the pipe server accepts the connection.
                    _pipe.Connect();

                    var reader = new StreamString(_pipe);
                    string message = reader.ReadString();
                    _pipe.Close();
                    // Set before deserializing, so an exception there is not retried but leaves
                    // the worker as its error.
                    exit = true;

                    var interProcess = JsonSerializer.Deserialize<InterProcesDto>(message);
                    if (interProcess != null)
                    {
                        // A JSON null payload leaves the previous value in place.
                        InterProcess = interProcess;
                    }
                }
                catch when (!exit)
                {
                    _pipe?.Dispose();
                    // Pauses 500 ms so a missing server is not polled in a tight loop.
                    Task.Delay(500).Wait();
                }
            }

            base.OnDoWork(e);
        }
    }
}
