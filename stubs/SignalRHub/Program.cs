// Stand-in for the SignalR hub that the signalr probe connects to: an empty hub at
// https://localhost:5006/signalr, served with the .NET dev certificate.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<EmptyHub>("/signalr");
app.Run("https://localhost:5006");

class EmptyHub : Microsoft.AspNetCore.SignalR.Hub
{
}
