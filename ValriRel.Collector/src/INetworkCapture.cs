namespace ValriRel.Collector;

/// <summary>Captura en marcha del tráfico por proceso; Dispose la detiene.</summary>
internal interface INetworkCapture:IDisposable
{
 /// <summary>
 /// Events the capture source dropped; still readable after Dispose.
 /// </summary>
 long LostEvents{get;}
 /// <summary>
 /// Set when capture ended on its own, without Dispose.
 /// </summary>
 Exception? Failure{get;}
}
