// Stand-in for the WelnoVo server: a small working replacement written from the client's calls
// (WelnoVo.Client.Core/src/ApiClient.cs). State lives in memory; nothing is persisted.
using WelnoVo.Server;

var app = ServerApp.Create(args);
app.Run();
