using System.IO.Pipes;using System.Security.AccessControl;using System.Security.Principal;using System.ServiceProcess;using System.Text;using System.Text.Json;
using ValriRel.Firewall;using ValriRel.History;

namespace ValriRel.Collector;

/// <summary>Servicio ValriRelTraffic (LocalSystem): mide el tráfico por aplicación y responde en el canal ValriRel.Traffic.v1.</summary>
internal sealed class CollectorService:ServiceBase
{
 static readonly Encoding Utf8=new UTF8Encoding(false);
 CaptureManager? _capture;FirewallManager? _firewall;CollectorDiagnostics? _diagnostics;
 readonly CancellationTokenSource _stop=new();
 Task _server=Task.CompletedTask;Timer? _flush;

 CollectorService(){ServiceName=CollectorProtocol.ServiceName;CanStop=true;CanShutdown=true;}

 static void Main()=>Run(new CollectorService());

 protected override void OnStart(string[] args)
 {
  string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ValriRel");
  Directory.CreateDirectory(folder);
  _diagnostics=new CollectorDiagnostics(folder);
  try{_capture=new CaptureManager(Path.Combine(folder,"history.db"));}
  catch(Exception error){_diagnostics.Write("START",error);throw;}
  _firewall=new FirewallManager();
  // Saves every 5 s; the first save comes 5 s after start.
  _flush=new Timer(_=>_capture.Flush(),null,5000,5000);
  _server=Task.Run(Listen);
 }

 protected override void OnStop()
 {
  _stop.Cancel();
  // Waits up to 10 s for the listener and its clients, so their Disconnect calls run before the
  // capture is disposed.
  try{_server.Wait(TimeSpan.FromSeconds(10));}catch(Exception error){_diagnostics?.Write("STOP",error);}
  _flush?.Dispose();
  _capture?.Dispose();
 }

 protected override void OnShutdown()=>OnStop();

 async Task Listen()
 {
  var clients=new List<Task>();
  while(!_stop.IsCancellationRequested)
  {
   NamedPipeServerStream? pipe=null;
   try
   {
    pipe=CreatePipe();
    await pipe.WaitForConnectionAsync(_stop.Token);
    // Drops finished clients so the list does not grow with every connection.
    clients.RemoveAll(client=>client.IsCompleted);
    clients.Add(Serve(pipe));
    // Serve now owns the pipe; clearing it keeps finally from disposing it.
    pipe=null;
   }
   catch(OperationCanceledException){}
   catch(Exception error)
   {
    _diagnostics!.Write("PIPE_ACCEPT",error);
    // Waits 1 s after a failed accept so repeated failures do not spin.
    try{await Task.Delay(1000,_stop.Token);}catch(OperationCanceledException){}
   }
   finally{pipe?.Dispose();}
  }
  // Waits for every client, so each one's Disconnect has run before Listen completes.
  await Task.WhenAll(clients);
 }

 // Un cliente por conexión: su primera petición es «subscribe» y el usuario es el SID con que se ha conectado.
 async Task Serve(NamedPipeServerStream pipe)
 {
  string? user=null;
  try
  {
   using var reader=new StreamReader(pipe,Utf8,false,4096,true);
   using var writer=new StreamWriter(pipe,Utf8,4096,true){AutoFlush=true};
   while(await reader.ReadLineAsync(_stop.Token) is {} line)
   {
    var request=JsonSerializer.Deserialize<CollectorRequest>(line)??throw new InvalidDataException("Petición vacía.");
    // Only the first request may be subscribe, and it must be.
    if((user is null)!=(request.Command=="subscribe"))throw new InvalidDataException("La conexión debe empezar con una única suscripción.");
    // The SID is read after a line has arrived, because Windows lets a server impersonate a pipe
    // client only after reading data from it.
    user??=ClientSid(pipe);
    var response=await CollectorRequests.Answer(_capture!,_firewall!,_diagnostics!,user,request);
    await writer.WriteLineAsync(JsonSerializer.Serialize(response).AsMemory(),_stop.Token);
   }
  }
  catch(OperationCanceledException){}
  catch(Exception error){_diagnostics!.Write("PIPE_CLIENT",error);}
  finally
  {
   // Balances the Connect made by subscribe; clients that never subscribed are not counted.
   if(user is not null)
    try{await _capture!.Disconnect(user);}catch(Exception error){_diagnostics!.Write("DISCONNECT",error);}
   pipe.Dispose();
  }
 }

 // El cliente se conecta con nivel Identification: basta para leer el SID de su token, no para actuar en su nombre.
 static string ClientSid(NamedPipeServerStream pipe)
 {
  string? sid=null;
  pipe.RunAsClient(()=>{using var identity=WindowsIdentity.GetCurrent(TokenAccessLevels.Query);sid=identity.User?.Value;});
  return sid??throw new UnauthorizedAccessException("No se ha podido identificar al usuario del cliente.");
 }

 static NamedPipeServerStream CreatePipe()
 {
  var security=new PipeSecurity();
  // Denies network logons, so remote clients cannot open the pipe.
  security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
  // Authenticated users may read and write but cannot create instances or change the ACL.
  security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),
   PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,AccessControlType.Allow));
  security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
  // Allows as many instances as Windows permits, so a new one can wait while others serve clients.
  return NamedPipeServerStreamAcl.Create(CollectorProtocol.PipeName,PipeDirection.InOut,NamedPipeServerStream.MaxAllowedServerInstances,
   PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security);
 }
}

/// <summary>La respuesta a una petición de un usuario, sobre la medición y los bloqueos que mantiene el servicio.</summary>
internal static class CollectorRequests
{
 public static async Task<CollectorResponse> Answer(CaptureManager capture,FirewallManager firewall,CollectorDiagnostics diagnostics,string user,CollectorRequest request)
 {
  if(request.Command=="subscribe")await capture.Connect(user);
  var reply=capture.Reply(user,request);
  if(request.Command!="firewall-list")return reply;
  try
  {
   var listing=firewall.List();
   return reply with{FirewallPrograms=[..listing.Programs.Select(p=>new FirewallEntry(p.AppPath,p.Executable,p.Status,p.Complete))],FirewallStatus=listing.Status};
  }
  catch(Exception error)
  {
   diagnostics.Write("FIREWALL_LIST",error);
   return reply with{FirewallPrograms=null,FirewallStatus="No se pueden consultar los bloqueos de Windows Firewall: "+error.Message};
  }
 }
}
