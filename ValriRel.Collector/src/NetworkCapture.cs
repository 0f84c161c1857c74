using System.Diagnostics;using System.Net;using System.Runtime.InteropServices;using System.Security.Principal;using System.Text;
using Microsoft.Diagnostics.Tracing;using Microsoft.Diagnostics.Tracing.Parsers;using Microsoft.Diagnostics.Tracing.Session;

namespace ValriRel.Collector;

/// <summary>Sesión ETW del kernel: cada envío y recepción TCP y UDP, IPv4 e IPv6, con el proceso que lo hace.</summary>
internal sealed class NetworkCapture:INetworkCapture
{
 readonly Action<ProcessIdentity?,DateTimeOffset,long,bool,bool> _receive;
 readonly TraceEventSession _session;
 readonly Thread _thread;
 readonly Dictionary<int,ProcessIdentity?> _processes=new();
 volatile Exception? _failure;
 volatile bool _disposed;
 long _lost;

 public NetworkCapture(Action<ProcessIdentity?,DateTimeOffset,long,bool,bool> receive,string? sessionName)
 {
  _receive=receive;
  // StopOnDispose ends the ETW session when this object is disposed.
  _session=new TraceEventSession(sessionName??KernelTraceEventParser.KernelSessionName){StopOnDispose=true};
  try
  {
   // The Process keyword is needed for the ProcessStop events that clear the PID cache.
   _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP|KernelTraceEventParser.Keywords.Process);
   var kernel=_session.Source.Kernel;
   kernel.TcpIpSend+=e=>Deliver(e,e.size,false,e.daddr);
   kernel.TcpIpRecv+=e=>Deliver(e,e.size,true,e.daddr);
   kernel.TcpIpSendIPV6+=e=>Deliver(e,e.size,false,e.daddr);
   kernel.TcpIpRecvIPV6+=e=>Deliver(e,e.size,true,e.daddr);
   kernel.UdpIpSend+=e=>Deliver(e,e.size,false,e.daddr);
   kernel.UdpIpRecv+=e=>Deliver(e,e.size,true,e.daddr);
   kernel.UdpIpSendIPV6+=e=>Deliver(e,e.size,false,e.daddr);
   kernel.UdpIpRecvIPV6+=e=>Deliver(e,e.size,true,e.daddr);
   // Forgets a process on exit so a reused PID is identified again.
   kernel.ProcessStop+=e=>_processes.Remove(e.ProcessID);
   _thread=new Thread(Run){IsBackground=true,Name="ValriRel ETW"};
   _thread.Start();
  }
  catch{_session.Dispose();throw;}
 }

 /// <summary>
 /// After Dispose, returns the count taken just before the session was disposed.
 /// </summary>
 public long LostEvents=>_disposed?_lost:_session.EventsLost;
 public Exception? Failure=>_failure;

 void Run()
 {
  try
  {
   _session.Source.Process();
   // Process returns when the session ends. If Dispose did not end it, the stop is reported as a
   // failure.
   if(!_disposed)_failure=new InvalidOperationException("Windows ha detenido la sesión de captura.");
  }
  catch(Exception error){if(!_disposed)_failure=error;}
 }

 // Los eventos del kernel llegan en un solo hilo: la caché de procesos no necesita bloqueo.
 void Deliver(TraceEvent e,int size,bool received,IPAddress remote)=>
  _receive(Identify(e.ProcessID),new DateTimeOffset(e.TimeStamp),size,received,InternetAddress.IsInternet(remote));

 ProcessIdentity? Identify(int pid)
 {
  // A null result is cached too, so a process that cannot be opened counts as unknown until it
  // exits.
  if(_processes.TryGetValue(pid,out var known))return known;
  ProcessIdentity? identity=null;
  var process=OpenProcess(ProcessQueryLimitedInformation,false,pid);
  if(process!=IntPtr.Zero)
  {
   try
   {
    // 32,768 characters fits long paths. length goes in as capacity and comes back as the path's
    // length.
    var path=new StringBuilder(32_768);int length=path.Capacity;
    if(QueryFullProcessImageName(process,0,path,ref length)&&OpenProcessToken(process,TokenQuery,out var token))
    {
     try
     {
      using var owner=new WindowsIdentity(token);
      string image=path.ToString(0,length);
      if(owner.User is {} sid)identity=new ProcessIdentity(sid.Value,image,DisplayName(image));
     }
     finally{CloseHandle(token);}
    }
   }
   finally{CloseHandle(process);}
  }
  _processes[pid]=identity;
  return identity;
 }

 static string DisplayName(string image)
 {
  try{if(FileVersionInfo.GetVersionInfo(image).FileDescription is {} description&&!string.IsNullOrWhiteSpace(description))return description.Trim();}
  catch(Exception error)when(error is IOException or UnauthorizedAccessException){}
  return Path.GetFileNameWithoutExtension(image);
 }

 public void Dispose()
 {
  if(_disposed)return;
  // Read before the session is disposed.
  _lost=_session.EventsLost;
  _disposed=true;
  _session.Dispose();
  // Once Join returns, no further events reach the callback.
  _thread.Join();
 }

 const uint ProcessQueryLimitedInformation=0x1000,TokenQuery=0x0008;
 [DllImport("kernel32.dll",SetLastError=true)]static extern IntPtr OpenProcess(uint access,bool inherit,int processId);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="QueryFullProcessImageNameW")]
 static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int size);
 [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
 [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
}
