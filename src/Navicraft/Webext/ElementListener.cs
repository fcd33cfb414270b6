using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Navicraft.Webext
{
    /// <summary>
    /// Local HTTP endpoint that receives click messages posted by the browser extension.
    /// Binds to the first free port in a small fixed range and raises each JSON body
    /// posted to <c>/click</c> by an extension origin through <see cref="RawJsonReceived"/>.
    /// </summary>
    public class ElementListener : IDisposable
    {
        /// <summary>
        /// Ports 18080 to 18085 inclusive are tried in ascending order, so Start makes at most six
        /// bind attempts and keeps the lowest free one.
        /// </summary>
        private const int MinPort = 18080;
        private const int MaxPort = 18085;

        private HttpListener _listener;
        private bool _isRunning;
        private int _activePort = -1;

        public event Action<string> RawJsonReceived;

        public void Start()
        {
            // Calling Start again while running does nothing, so a second listener is never bound
            // alongside the first.
            if (_isRunning)
            {
                return;
            }

            // A failed bind closes and drops its listener before the next port is tried, so at
            // most one HttpListener stays open. The break after the catch runs only once Start has
            // succeeded.
            for (int port = MinPort; port <= MaxPort; port++)
            {
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    _listener.Start();
                    _activePort = port;
                    _isRunning = true;
                    Console.WriteLine($"[ElementListener] Successfully bound to port {port}");
                    // The accept loop is not awaited, so Start returns as soon as a port is bound.
                    Task.Run(() => AcceptConnectionsAsync());
                }
                catch (HttpListenerException)
                {
                    _listener?.Close();
                    _listener = null;
                    continue;
                }
                break;
            }

            // Getting here with _isRunning false means every port in the range threw
            // HttpListenerException.
            if (!_isRunning)
            {
                throw new InvalidOperationException($"Failed to bind HTTP listener on ports {MinPort} to {MaxPort}.");
            }
        }

        private async Task AcceptConnectionsAsync()
        {
            // The loop ends when Stop clears _isRunning or the listener stops listening. Accept
            // errors other than disposal are logged, and the loop keeps going while both still
            // hold.
            while (_isRunning && _listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Each request gets its own task, so a slow body read never delays the next
                    // accept. HandleRequestAsync catches its own exceptions.
                    _ = Task.Run(() => HandleRequestAsync(context));
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ElementListener] Accept error: " + ex.Message);
                }
            }
        }

        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                // Trailing slashes are trimmed and case is ignored, so "/click", "/click/" and
                // "/CLICK" all match. A missing Url counts as an empty path.
                bool isClickPath = string.Equals((request.Url?.AbsolutePath ?? "").TrimEnd('/'), "/click", StringComparison.OrdinalIgnoreCase);

                // Only the extension may post: its background script sends Origin chrome-extension://<id>,
                // while a request from a web page carries that page's origin and is refused here.
                if (!(request.Headers["Origin"] ?? "").StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 403;
                    response.Close();
                    return;
                }

                // The preflight is answered only after the origin check, so CORS headers go only
                // to extension origins.
                if (request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                if (request.HttpMethod == "POST" & isClickPath)
                {
                    response.AddHeader("Access-Control-Allow-Origin", "*");

                    // Only the media-type prefix is checked. Without a charset the body is read as
                    // UTF-8. With one, the request's ContentEncoding is used, falling back to
                    // UTF-8 if reading it throws.
                    if (request.ContentType?.StartsWith("application/json") ?? false)
                    {
                        Encoding encoding = Encoding.UTF8;
                        try
                        {
                            if (request.ContentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                encoding = request.ContentEncoding;
                            }
                        }
                        catch
                        {
                            encoding = Encoding.UTF8;
                        }

                        using (var reader = new StreamReader(request.InputStream, encoding))
                        {
                            string json = await reader.ReadToEndAsync();
                            // Subscribers run on the request task before the status is set, so a
                            // throwing handler turns the reply into 500.
                            RawJsonReceived?.Invoke(json);
                        }

                        response.StatusCode = 200;
                    }
                    else
                    {
                        response.StatusCode = 400;
                    }

                    response.Close();
                    return;
                }

                // Any other method or path from an extension origin gets 405.
                response.StatusCode = 405;
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ElementListener] Error handling request: " + ex.Message);
                try
                {
                    response.StatusCode = 500;
                    response.Close();
                }
                catch
                {
                    // Response may already be closed.
                }
            }
        }

        public void Stop()
        {
            // The flag is cleared first so the accept loop stops on its next check.
            _isRunning = false;
            if (_listener != null && _listener.IsListening)
            {
                _listener.Stop();
                _listener.Close();
            }
            _listener = null;
            _activePort = -1;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
