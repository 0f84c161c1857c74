using System.Runtime.InteropServices;
using Windows.UI.Notifications;
using ValriRel.History;

namespace ValriRel.Services;

/// <summary>Adaptador concreto de la notificación nativa. El contenido del aviso se arma en otra clase.</summary>
internal static class NotificadorInternetWindows
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string identificadorAplicacion);

    /// <summary>Debe ocurrir antes de pedir el notificador de Windows, por tanto antes de abrir o restaurar la ventana.</summary>
    internal static void InicializarIdentidad()
    {
        // A failing HRESULT becomes an exception here; success returns silently.
        Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID("ValriRel.Desktop"));
    }

    internal static void Mostrar(InternetNotice aviso)
    {
        var documento = new Windows.Data.Xml.Dom.XmlDocument();
        documento.LoadXml(ContenidoNotificacionInternet.CrearXml(aviso));
        // A later toast with the same Tag and Group replaces this one instead of stacking.
        var notificacion = new ToastNotification(documento)
        {
            Tag = ContenidoNotificacionInternet.CrearEtiqueta(aviso.Id),
            Group = "primer-internet"
        };
        // Must match the identifier set in InicializarIdentidad, so both literals have to change
        // together.
        ToastNotificationManager.CreateToastNotifier("ValriRel.Desktop").Show(notificacion);
    }
}
