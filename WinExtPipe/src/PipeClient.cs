/*
 * Runs a local named-pipe client that connects and reads on a thread-pool worker and reports what
 * happens through events. Connect builds the stream and queues a worker. The worker connects with
 * a short timeout, raises OnConnected, and then loops, passing each chunk it reads to OnReceived
 * until the pipe closes or Close clears the running flag. WriteAsync sends bytes on the same
 * stream from the caller's thread. Status and the running flag are shared between the caller and
 * the worker without locking, and every event handler runs on the worker thread.
 */
using System;
using System.Security.Principal;
using System.IO.Pipes;
using System.Threading;

namespace WinExt.Pipe
{
    public class PipeClient
    {
        #region Events

        public event EventHandler<string> OnConnected;

        public event EventHandler<string> OnConnectTimeOut;

        public event EventHandler<string> OnDisconnected;

        public event EventHandler<byte[]> OnReceived;

        public event EventHandler<Exception> OnException;

        #endregion

        #region Public Properties

        public bool IsConnected
        {
            get
            {
                if (this._namedPipeClientStream == null)
                {
                    return false;
                }
                else
                    return this._namedPipeClientStream.IsConnected;
            }
        }

        /// <summary>
        /// Holds 0 before Connect, 1 while connecting, 2 once connected, 3 after Close and 4 after
        /// Dispose; a timeout or a disconnect leaves it unchanged.
        /// </summary>
        public int Status { get { return this._status; } }

        #endregion

        #region Private Properties

        private NamedPipeClientStream _namedPipeClientStream;

        private bool _isRunning = false;

        /// <summary>
        /// Each read takes at most this many bytes, so a 300-byte write may reach OnReceived as two
        /// chunks, one of 255 bytes and one of 45.
        /// </summary>
        private int _maxNumberOfReaderBuffer = 255;

        /// <summary>
        /// Milliseconds given to NamedPipeClientStream.Connect; if no server accepts within that
        /// time, a TimeoutException is raised and OnConnectTimeOut follows.
        /// </summary>
        private int _connectTimeOut = 100;
        
        private string _pipeName = null;
        
        private int _status = 0;

        #endregion
  
        #region Constructions

        public PipeClient()
        {
        }

        public PipeClient(string pipeName)
        {
            this._pipeName = pipeName;
        }

        #endregion

        #region Public Methods

        public void Connect()
        {
            this._status = 1;
            this._isRunning = true;
            // "." targets the local machine, and TokenImpersonationLevel.None offers the server no
            // identity to impersonate.
            this._namedPipeClientStream = new NamedPipeClientStream(
                ".",
                this._pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.None
            );
            // Connecting and reading both block, so they run on a pool thread and Connect returns
            // at once; the caller learns the outcome only through events.
            ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    this._namedPipeClientStream.Connect(this._connectTimeOut);
                    if (this._namedPipeClientStream.IsConnected)
                    {
                        this._status = 2;

                        // OnConnected and OnReceived pass the stream as sender, while the other
                        // events pass this client.
                        if (this.OnConnected != null) this.OnConnected(this._namedPipeClientStream, this._pipeName);
                        
                        if (this._namedPipeClientStream.CanRead)
                        {
                            // A Read that is already blocked does not see the cleared flag; it
                            // returns only because Close also closes the stream.
                            while (this._isRunning)
                            {
                                if ((this._namedPipeClientStream.IsConnected) && (this._namedPipeClientStream.CanRead))
                                {
                                    var buffer = new byte[this._maxNumberOfReaderBuffer];
                                    var n = this._namedPipeClientStream.Read(buffer, 0, buffer.Length);
                                    if (n>0)
                                    {
                                        var data = new byte[n];
                                        // Copying into an array of length n means handlers get
                                        // exactly the bytes read and never the unused tail of the
                                        // buffer.
                                        Array.Copy(buffer, 0, data, 0, data.Length);
                                        if (this.OnReceived!=null)
                                        {
                                            this.OnReceived(this._namedPipeClientStream, data);
                                        }
                                    }
                                    else
                                    {
                                        // A zero-byte read means the other end has closed; close
                                        // this end too, so that the IsConnected check stops.
                                        this._namedPipeClientStream.Close();
                                    }
                                }
                                else
                                {
                                    // Reached after a zero-byte read has closed the stream, or
                                    // after the server breaks the pipe; the event is raised once
                                    // and the worker then ends.
                                    if (this.OnDisconnected != null)
                                    {
                                        this.OnDisconnected(this, this._pipeName);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (System.TimeoutException)
                {
                    // No exception reaches the caller; a timeout is reported only through this
                    // event, and the worker then ends.
                    if (this.OnConnectTimeOut != null) this.OnConnectTimeOut(this, this._pipeName);
                }
                catch (Exception ex)
                {
                    // Any other failure, including one during reading, ends the loop and is
                    // reported here, unless Close closed the stream under the read.
                    if (this._isRunning && this.OnException != null) this.OnException(this, ex);
                }
            });
        }

        /// <param name="pipeName"></param>
        public void Connect(string pipeName)
        {
            this._pipeName = pipeName;
            this.Connect();
        }

        /// <summary>
        /// Clearing the flag first means that a read failing because of the close below is not
        /// reported as OnException.
        /// </summary>
        public void Close()
        {
            this._isRunning = false;
            if (this._namedPipeClientStream != null)
            {
                this._namedPipeClientStream.Close();
            }
            this._status = 3;
        }

        /// <param name="data"></param>
        public void WriteAsync(byte[] data)
        {
            // Writes are silently skipped when there is no connected, writable stream or when data
            // is null or empty.
            if ((this._namedPipeClientStream != null)
                && (this._namedPipeClientStream.IsConnected)
                && (this._namedPipeClientStream.CanWrite)
                && (data != null)
                && (data.Length > 0)
                )
            {
                // The returned task is dropped, so this method can return before the bytes are
                // written.
                this._namedPipeClientStream.WriteAsync(data, 0, data.Length);
            }
        }

        public void Dispose()
        {
            if (this._namedPipeClientStream != null)
            {
                this._namedPipeClientStream.Dispose();
            }
            // Status 4 is set even when no stream was ever created.
            this._status = 4;
        }

        #endregion
    }
}
