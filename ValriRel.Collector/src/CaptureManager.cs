/*
 * Collects per-application network traffic for connected users and saves it in sessions through
 * HistoryStore. Connect and Disconnect keep a client count per user, open and close that user's
 * time intervals, start the capture on the first connection and stop it when the last client
 * leaves. The capture's callback feeds Record, which keeps only traffic inside an open interval of
 * its user, adds it to hourly totals and notes each program's first Internet use. Flush writes the
 * session and the pending Internet uses, and Reply builds status, notice and history answers.
 * _lifecycle serializes start and stop, while _gate guards all shared state.
 */
using ValriRel.History;

namespace ValriRel.Collector;

internal sealed class CaptureManager:IDisposable
{
 readonly HistoryStore _store;
 readonly object _gate=new();
 /// <summary>
 /// Connect, Disconnect and Dispose each hold this around their work, so capture start and stop do
 /// not interleave; it is a semaphore because Connect and Disconnect await it.
 /// </summary>
 readonly SemaphoreSlim _lifecycle=new(1);
 /// <summary>
 /// Per user, the windows in which at least one client was connected; the open window has a null
 /// Stop.
 /// </summary>
 readonly Dictionary<string,List<(DateTimeOffset Start,DateTimeOffset? Stop)>>_intervals=new();
 readonly Dictionary<string,int>_clients=new();
 INetworkCapture? _capture;readonly Func<Action<ProcessIdentity?,DateTimeOffset,long,bool,bool>,INetworkCapture>_factory;
 string _session=Guid.NewGuid().ToString();DateTimeOffset _started=DateTimeOffset.UtcNow;
 HourlyTraffic _traffic=new();
 /// <summary>
 /// Bounds both the pending and the saved first-Internet-use caches.
 /// </summary>
 const int InternetCacheLimit = 8192;
 readonly Dictionary<(string User,string Program),InternetObservation> _pendingInternet=new();
 /// <summary>
 /// Earliest saved first-seen time per user and program; _savedInternetOrder keeps insertion order
 /// so the oldest key is evicted first.
 /// </summary>
 readonly Dictionary<(string User,string Program),long> _savedInternet=new();
 readonly Queue<(string User,string Program)> _savedInternetOrder=new();
 bool _internetOverflow;
 /// <summary>
 /// _lost adds up lost events of captures already stopped, offset by ResetSession so a running
 /// capture's earlier losses are not counted.
 /// </summary>
 long _unknown,_lost;string? _error;bool _disposed;

 public CaptureManager(string path,Func<Action<ProcessIdentity?,DateTimeOffset,long,bool,bool>,INetworkCapture>?factory=null){_store=new(path);_factory=factory??(receive=>new NetworkCapture(receive,null));}

 public async Task Connect(string user)
 {
  await _lifecycle.WaitAsync();
  try
  {
   lock(_gate)
   {
    if(_disposed)throw new ObjectDisposedException(nameof(CaptureManager));
    // Only a user's first client opens a new interval; further clients only raise the count.
    if(!_clients.TryGetValue(user,out int count)||count==0)
    {
     if(!_intervals.TryGetValue(user,out var intervals))_intervals[user]=intervals=[];
     intervals.Add((DateTimeOffset.UtcNow,null));
    }
    _clients[user]=count+1;
   }
   StartCapture();
  }finally{_lifecycle.Release();}
 }

 void StartCapture()
 {
  // Returns early if a capture is already running. If the factory throws, _capture stays null and
  // the message becomes the status shown by Reply, so a later Connect tries again.
  if(_capture is not null)return;
  try
  {
   _capture=_factory((identity,time,size,received,isInternet)=>Record(identity,time,size,received,isInternet));
   lock(_gate)_error=null;
  }
  catch(Exception error)
  {
   lock(_gate)_error="No se puede iniciar la medición por aplicación: "+error.Message;
  }
 }

 void Record(ProcessIdentity? identity,DateTimeOffset time,long size,bool received,bool isInternet)
 {
  lock(_gate)
  {
   if(size<=0)return;
   if(identity is null){_unknown++;return;}
   // Traffic counts only if its time falls inside one of the user's intervals, including a
   // still-open one.
   if(!_intervals.TryGetValue(identity.UserSid,out var active)||!active.Any(i=>time>=i.Start&&(i.Stop is null||time<=i.Stop)))return;
   _traffic.Add(identity.UserSid,identity.Path,identity.Name,time,size,received);
   if(!isInternet)return;
   // Upper-casing the path makes the same program match regardless of letter case.
   var key=(identity.UserSid,identity.Path.ToUpperInvariant());
   long first=time.ToUnixTimeSeconds();
   // Skipped when a save already holds an equal or earlier time: with 100 saved, a packet at 150
   // adds nothing, while one at 90 becomes a candidate.
   if(_savedInternet.TryGetValue(key,out long saved)&&saved<=first)return;
   var candidate=new InternetObservation(identity.UserSid,identity.Path,identity.Name,first);
   // Keeps the earliest time per key; once 8192 keys are pending, new keys are dropped and the
   // overflow is reported in the status.
   if(_pendingInternet.TryGetValue(key,out var pending)){if(first<pending.FirstSeenUtc)_pendingInternet[key]=candidate;}
   else if(_pendingInternet.Count<InternetCacheLimit)_pendingInternet.Add(key,candidate);
   else _internetOverflow=true;
  }
 }

 public async Task Disconnect(string user)
 {
  await _lifecycle.WaitAsync();
  try
  {
   bool stopNow;
   lock(_gate)
   {
    // A user with no recorded clients is ignored.
    if(!_clients.TryGetValue(user,out int count))return;
    if(count<=1)
    {
     _clients.Remove(user);
     // Closes the open interval so later traffic of this user is no longer recorded.
     var intervals=_intervals[user];var last=intervals[^1];intervals[^1]=(last.Start,DateTimeOffset.UtcNow);
    }
    else _clients[user]=count-1;
    stopNow=_clients.Count==0;
   }
   // The capture is stopped before the flush so its final lost events are included and the session
   // is saved with a stop time; the session is reset only if no error is pending, so data that
   // failed to save stays for the next flush.
   if(stopNow)StopCapture();
   Flush(stopNow);
   if(stopNow)lock(_gate){if(_error is null)ResetSession();}
  }finally{_lifecycle.Release();}
 }

 void StopCapture()
 {
  var capture=_capture; _capture=null; if(capture is null)return;
  // LostEvents is read after Dispose, once the capture has finished.
  try{capture.Dispose();_lost+=capture.LostEvents;}
  catch(Exception error){lock(_gate)_error="La medición se ha interrumpido: "+error.Message;}
 }

 void ResetSession()
 {
  // With a capture that already reported 40 lost events, _lost becomes -40, so the reported total
  // starts at 0.
  _traffic=new();_session=Guid.NewGuid().ToString();_started=DateTimeOffset.UtcNow;_unknown=0;_lost=-(_capture?.LostEvents??0);
  // Drops users with no clients and keeps only intervals that are open or closed within the last
  // hour.
  foreach(var user in _intervals.Keys.ToArray())
   if(!_clients.ContainsKey(user))_intervals.Remove(user);
   else _intervals[user]=[.. _intervals[user].Where(i=>!i.Stop.HasValue||i.Stop.Value>DateTimeOffset.UtcNow.AddHours(-1))];
 }

 public void Flush(bool stopped=false)
 {
  lock(_gate)
  {
   if(_disposed)return;
   // Nothing to save when no capture runs and no traffic or Internet use is pending.
   if(_capture is null&&_traffic.Snapshot().Length==0&&_pendingInternet.Count==0)return;
   try
   {
    _store.Save(_session,_started,_traffic.Snapshot(),_lost+(_capture?.LostEvents??0),_unknown,stopped?DateTimeOffset.UtcNow:null);
    if(_pendingInternet.Count>0)
    {
     _store.RecordInternetUses(_pendingInternet.Values);
     foreach(var item in _pendingInternet)
     {
      if(!_savedInternet.ContainsKey(item.Key))_savedInternetOrder.Enqueue(item.Key);
      _savedInternet[item.Key]=item.Value.FirstSeenUtc;
      // Once more than 8192 keys are saved, the oldest inserted one is forgotten.
      if(_savedInternetOrder.Count>InternetCacheLimit)_savedInternet.Remove(_savedInternetOrder.Dequeue());
     }
     _pendingInternet.Clear();_internetOverflow=false;
    }
    _error=null;
    // A running session is closed and a new one started after one day.
    if(!stopped&&DateTimeOffset.UtcNow-_started>TimeSpan.FromDays(1))ResetSession();
   }
   catch(Exception error){_error="No se ha podido guardar el historial: "+error.Message;}
  }
 }

 public CollectorResponse Reply(string user,CollectorRequest request)
 {
  lock(_gate)
  {
   long lost=_lost+(_capture?.LostEvents??0);
   string? warning=_error;
   warning??=_capture?.Failure is {} failure?"La medición se ha interrumpido: "+failure.Message:null;
   bool active=_capture is not null&&warning is null;
   // The stored error wins over a capture failure, which wins over the active or unavailable text.
   string status=warning??(active?"Guardando tráfico por aplicación · cada 5 segundos":"Medición por aplicación no disponible");
   if(active&&(lost>0||_unknown>0))status+=" · Hay tráfico sin registrar o sin identificar";
   if(_internetOverflow)status+=" · Se ha alcanzado el límite de nuevos programas pendientes";
   if(request.Command=="poll")
   {
    try{return new CollectorResponse(status,active,lost,_unknown,null,false,null,_store.ReadPendingInternetUses(user,CollectorProtocol.MaxNotices));}
    catch(Exception error){return new CollectorResponse("No se pueden leer los avisos de Internet: "+error.Message,active,lost,_unknown,null,false,null,null);}
   }
   if(request.Command=="claim-notification")
   {
    try{return new CollectorResponse(status,active,lost,_unknown,null,false,null,null,_store.ClaimInternetNotice(user,request.NotificationId));}
    catch(Exception error){return new CollectorResponse("No se puede guardar el aviso de Internet: "+error.Message,active,lost,_unknown,null,false,"NOTICE_CLAIM");}
   }
   // Any other command gets only the status.
   if(request.Command is not ("history" or "historial-resumen"))return new CollectorResponse(status,active,lost,_unknown,null,false);
   // 31,622,400 seconds is 366 days, the longest history range accepted.
   if(request.FromUtc<0||request.ToUtc<=request.FromUtc||request.ToUtc-request.FromUtc>31_622_400)return new CollectorResponse("El intervalo del historial no es válido.",active,lost,_unknown,null,false,request.Command=="historial-resumen"?"HISTORY_RANGE":null);
   try
   {
    if(request.Command=="historial-resumen")
    {
     // One extra row is requested so a result longer than MaxRows can be flagged as truncated.
     var rows=_store.ConsultarResumenPorAplicacion(user,request.FromUtc,request.ToUtc,CollectorProtocol.MaxRows+1);
     return new CollectorResponse(status,active,lost,_unknown,null,rows.Length>CollectorProtocol.MaxRows,null,null,false,null,null,[..rows.Take(CollectorProtocol.MaxRows)]);
    }
    var all=_store.Read(user,request.FromUtc,request.ToUtc,CollectorProtocol.MaxRows+1);
    return new CollectorResponse(status,active,lost,_unknown,[.. all.Take(CollectorProtocol.MaxRows)],all.Length>CollectorProtocol.MaxRows);
   }
   catch(Exception error){return new CollectorResponse("No se puede leer el historial: "+error.Message,false,0,0,null,false,request.Command=="historial-resumen"?"HISTORY_QUERY":null);}
  }
 }

 public void Dispose()
 {
  // Waits synchronously because Dispose cannot be async.
  _lifecycle.Wait();
  try
  {
   lock(_gate)if(_disposed)return;
   StopCapture();Flush(true);
   // _disposed is set only after the final Flush(true), which would otherwise return without
   // saving.
   lock(_gate){_disposed=true;_store.Dispose();}
  }
  finally{_lifecycle.Release();}
 }
}
