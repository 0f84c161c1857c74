using System.Globalization;
using System.Xml.Linq;
using ValriRel.History;

namespace ValriRel.Services;

/// <summary>Contenido del aviso de primer uso de Internet; el notificador de Windows sólo lo muestra.</summary>
internal static class ContenidoNotificacionInternet
{
    /// <summary>Argumentos con que la activación del aviso abre ValriRel: van directos al historial.</summary>
    private const string ActivacionHistorial = "--historial";

    internal static string CrearXml(InternetNotice aviso) =>
        new XElement("toast",
            new XAttribute("launch", ActivacionHistorial),
            new XAttribute("activationType", "foreground"),
            new XElement("visual",
                new XElement("binding",
                    new XAttribute("template", "ToastGeneric"),
                    new XElement("text", "Primer uso de Internet"),
                    new XElement("text", $"{aviso.Application} se ha conectado a Internet por primera vez."),
                    new XElement("text", aviso.AppPath))),
            new XElement("actions",
                new XElement("action",
                    new XAttribute("content", "Ver historial"),
                    new XAttribute("arguments", ActivacionHistorial),
                    new XAttribute("activationType", "foreground"))))
        .ToString(SaveOptions.DisableFormatting);

    /// <summary>Etiqueta del aviso: única por aviso y muy por debajo de los 64 caracteres que admite Windows.</summary>
    internal static string CrearEtiqueta(long id) => "internet-" + id.ToString(CultureInfo.InvariantCulture);

    internal static bool EsActivacionHistorial(string[] args) => args is [ActivacionHistorial];
}
