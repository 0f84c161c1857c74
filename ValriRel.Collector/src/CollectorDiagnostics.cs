/*
 * Appends one JSON line per reported exception to collector.log in a given directory, moving it to
 * collector.previous.log once it would pass 256 KiB. Write runs under a lock, skips repeats and
 * swallows its own exceptions, so it can be called from error paths.
 */
using System.Globalization;using System.Text;using System.Text.Json;

namespace ValriRel.Collector;

internal sealed class CollectorDiagnostics
{
 /// <summary>
 /// UTF-8 without a byte order mark, so appended lines carry no marker bytes.
 /// </summary>
 static readonly Encoding Utf8=new UTF8Encoding(false);
 readonly string _directory;
 const long MaximumBytes=256*1024;
 const int MaximumMessageLength=2_048;
 readonly object _gate=new();
 string? _lastCode,_lastMessage;
 long _lastWriteTick;
 public CollectorDiagnostics(string directory)=>_directory=directory;
 public void Write(string code,Exception error)
 {
  try
  {
   lock(_gate)
   {
    string stableCode=Limit(code,64);
    string message=Limit(error.Message,MaximumMessageLength);
    long now=Environment.TickCount64;
    // The same code and message within 60 seconds is written once; TickCount64 is unaffected by
    // clock changes.
    if(stableCode==_lastCode&&message==_lastMessage&&now-_lastWriteTick<60_000)return;
    var directoryAttributes=File.GetAttributes(_directory);
    // Writing stops if the directory is not a directory or is a reparse point.
    if(!directoryAttributes.HasFlag(FileAttributes.Directory)||directoryAttributes.HasFlag(FileAttributes.ReparsePoint))return;
    string current=Path.Combine(_directory,"collector.log");
    string previous=Path.Combine(_directory,"collector.previous.log");
    if(!IsRegularFileOrMissing(current)||!IsRegularFileOrMissing(previous))return;
    // The innermost exception adds its own type, HResult and native Win32 code to the record.
    var rootCause=error.GetBaseException();
    string line=JsonSerializer.Serialize(new{
     Utc=DateTimeOffset.UtcNow.ToString("O",CultureInfo.InvariantCulture),
     Code=stableCode,
     ExceptionType=Limit(error.GetType().FullName??error.GetType().Name,256),
     HResult=error.HResult.ToString("X8",CultureInfo.InvariantCulture),
     RootType=Limit(rootCause.GetType().FullName??rootCause.GetType().Name,256),
     RootHResult=rootCause.HResult.ToString("X8",CultureInfo.InvariantCulture),
     Win32=rootCause is System.ComponentModel.Win32Exception w32?(int?)w32.NativeErrorCode:null,
     Message=message
    })+Environment.NewLine;
    byte[] data=Utf8.GetBytes(line);
    // A 262,000-byte log plus a 200-byte line passes 262,144 bytes, so the log replaces
    // collector.previous.log and a new one is started.
    if(File.Exists(current)&&new FileInfo(current).Length+data.Length>MaximumBytes)File.Move(current,previous,true);
    using var stream=new FileStream(current,FileMode.Append,FileAccess.Write,FileShare.Read);
    stream.Write(data);
    // Remembered only after a successful write, so a failed attempt does not suppress a retry.
    _lastCode=stableCode;_lastMessage=message;_lastWriteTick=now;
   }
  }
  catch(Exception) { }
 }

 static string Limit(string value,int length)=>value.Length>length?value[..length]:value;

 /// <summary>
 /// A missing file is accepted; an existing one must be neither a directory nor a reparse point.
 /// </summary>
 static bool IsRegularFileOrMissing(string path)
 {
  try
  {
   var attributes=File.GetAttributes(path);
   return !attributes.HasFlag(FileAttributes.ReparsePoint)&&!attributes.HasFlag(FileAttributes.Directory);
  }
  catch(FileNotFoundException) { return true; }
 }
}
