/*
 * Runs a named-pipe server that serves one client connection at a time and reports activity
 * through events. Start creates the stream and begins an asynchronous wait for a client, and the
 * callback then reads byte chunks in a blocking loop on the callback's thread until Stop clears
 * the running flag. When the client goes away, the loop disposes the stream and calls Start again
 * to accept the next client. Stop, WriteAsync and Dispose all act on the single stream field that
 * the loop is using.
 */
using System;
using System.IO.Pipes;

namespace WinExt.Pipe
{
    public class PipeServer
    {
        private NamedPipeServerStream _namedPipeServerStream;
        private string _pipeName;

        public event EventHandler<string> OnConnected;
        public event EventHandler<byte[]> OnReceived;
        public event EventHandler<string> OnException;


        /// <summary>
        /// Passed as the cap on pipe instances with this name, though only one stream is created at
        /// a time.
        /// </summary>
        private int _maxNumberOfInstance = 10;
        /// <summary>
        /// Larger messages can arrive split over several OnReceived calls; for example, 600 bytes
        /// might come as 255, 255 and 90.
        /// </summary>
        private int _maxNumberOfReaderBuffer = 255;
        private bool _isRunning = false;

        public PipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }
        public void Start()
        {
            if(!_isRunning)
            {
                _isRunning = true;
            _namedPipeServerStream = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                 _maxNumberOfInstance,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            _namedPipeServerStream.BeginWaitForConnection(
           new AsyncCallback(connectionCallback),
           _namedPipeServerStream);
            }
            else
            {
                if (OnException != null)
                {
                    // A second Start is reported through the event rather than thrown.
                    OnException(this, "Server is Running!");
                }
            }
        }
        private void connectionCallback(IAsyncResult iar)
        {
            // If Stop has already run, the callback returns here without ending the wait.
            if (!_isRunning)
                return;
            _namedPipeServerStream.EndWaitForConnection(iar);
            if(OnConnected!=null)
            {
                OnConnected(_namedPipeServerStream, _pipeName);
            }
            while (_isRunning)
            {
                if (_namedPipeServerStream.IsConnected
                    && _namedPipeServerStream.CanRead)
                {
                    byte[] buffer = new byte[_maxNumberOfReaderBuffer];
                    int num;
                    try
                    {
                        num = _namedPipeServerStream.Read(
                            buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        // Stop closes the stream under a blocked Read: the loop then ends quietly.
                        if (_isRunning)
                            throw;
                        return;
                    }
                    if (num > 0)
                    {
                        // Trims the buffer to the bytes actually read, so handlers get exactly num
                        // bytes.
                        byte[] readBuffer = new byte[num];
                        Array.Copy(buffer, 0, readBuffer, 0, readBuffer.Length);
                        if (OnReceived != null)
                        {
                            OnReceived(_namedPipeServerStream, readBuffer);
                        }
                    }
                    else
                    {
                        // A zero-byte read means the client has gone; disconnect, so that the
                        // IsConnected check restarts the server.
                        _namedPipeServerStream.Disconnect();
                    }
                }
                else
                {
                    if (OnException != null)
                    {
                        OnException(this, "Server Reading Exception!");
                    }
                    _namedPipeServerStream.Dispose();
                    // The flag must be cleared before Start, because Start only builds a new
                    // stream when the server is not running.
                    _isRunning = false;
                    Start();
                    return;
                }
            }
            
        }
        
        public void Stop()
        {
            // The flag is cleared before the stream is closed, so the Read unblocked by Close
            // takes the quiet-return path in the loop's catch.
            _isRunning = false;

            if (_namedPipeServerStream != null)
            {
                if (_namedPipeServerStream.IsConnected)
                {
                    _namedPipeServerStream.Disconnect();
                }
                _namedPipeServerStream.Close();
            }
        }
        public void WriteAsync(byte[] data)
        {
            // Calls made with no connected client, or with null or empty data, do nothing.
            if (_namedPipeServerStream != null
                && _namedPipeServerStream.IsConnected
                && _namedPipeServerStream.CanWrite
                && data != null
                && data.Length>0)
            {
                _namedPipeServerStream.WriteAsync(data, 0, data.Length);
            }
        }

        public void Dispose()
        {
            if (_namedPipeServerStream != null)
            {
                _namedPipeServerStream.Dispose();
            }
        }

    }
}
