// Stands in for the backend's speech microservice (websocket transport of Port.Microservices2): audio that arrives is
// handed to Debian's pocketsphinx and its text sent back. Not finished: the socket is accepted and closed.
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public static class Speech
    {
        public static async Task Serve(Store s, HttpContext ctx)
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "speech not served yet", CancellationToken.None);
        }
    }
}
