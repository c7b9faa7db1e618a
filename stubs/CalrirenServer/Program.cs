// Stand-in for the ERP's TCP server, which is not part of this code: a console server on
// 127.0.0.1 at the INI's [TCP-SERVER] PORT that logs clients in, answers pings, applies the ERP's
// save and EXEC packets to MariaDB through CalrirenDB, and stores product/map images.
// usage: CalrirenServer [--port N] [--files DIR] [--mall N]
//   --port   listening port (default: calriren.ini [TCP-SERVER] PORT, else 55501)
//   --files  folder that holds the image files (default: ./files)
//   --mall   mall code handed to each client at login (default 0)
using Alvolio;
using CalrirenServer;

string Arg(string name, string def)
{
    int i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
}

int port = Calriren.CalrirenInt(Arg("--port", CalrirenIni.Get("TCP-SERVER", "PORT", "55501")));
string files = Arg("--files", Path.Combine(AppContext.BaseDirectory, "files"));
int mall = Calriren.CalrirenInt(Arg("--mall", "0"));

CalrirenDB.Init();
var server = new Server(port, files, mall);
server.Start();
Console.WriteLine($"CalrirenServer: 127.0.0.1:{port}, DB {CalrirenDB.DB_Host}/{CalrirenDB.DB_DB}, files {files}. Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
await server.StopAsync("서버가 종료되었습니다.");
