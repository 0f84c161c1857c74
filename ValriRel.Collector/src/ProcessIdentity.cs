namespace ValriRel.Collector;

/// <summary>Proceso que envía o recibe el tráfico: SID de su propietario, ruta completa de su imagen y nombre que se muestra.</summary>
internal sealed record ProcessIdentity(string UserSid,string Path,string Name);
