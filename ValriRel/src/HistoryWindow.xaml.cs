/*
 * Shows how much each executable downloaded and uploaded over a chosen date range, marks each row
 * with its firewall block state, and lets the user block the selected executable.
 * ConsultarHistorial checks the dates, reads the firewall listing through ActualizarPermisos into
 * _bloqueosPorRuta, and then requests the summary. MostrarResumen turns _resumenAplicaciones into
 * FilaResumen rows using ObtenerPermiso, keeping the selection, sort and scroll position.
 * Overlapping triggers (timer, activation, date changes, Refresh, Block) are coordinated through
 * _queryingHistory, _changingFirewall, _consultaPendiente, _versionFiltro and _cerrada, so only
 * one query runs and stale answers are dropped. No query runs before Loaded, and VerifyRender
 * drives the same paths with simulated delegates and writes PNG snapshots.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValriRel.Core;
using ValriRel.Firewall;
using ValriRel.History;
using ValriRel.Services;

namespace ValriRel;

/// <summary>Consulta el consumo acumulado de cada aplicación durante un intervalo de fechas.</summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Row permission as derived by ObtenerPermiso: Desconocido when the listing could not be read,
    /// Permitido when the path has no rule, Bloqueado for a single complete rule, and Revisar for
    /// an incomplete or duplicated rule.
    /// </summary>
    private enum EstadoPermiso
    {
        Desconocido = 0,
        Permitido = 1,
        Bloqueado = 2,
        Revisar = 3
    }

    // Una fila por ejecutable conserva su ruta exacta mientras la interfaz muestra un texto
    // abreviado en español, sin ciclos de actualización al reconstruir la tabla.
    private sealed record FilaResumen(string Aplicacion, string Ejecutable, string RutaEjecutable,
        long BytesDescargados, long BytesSubidos, EstadoPermiso Permiso)
    {
        /// <summary>
        /// Only the displayed text is formatted; the raw long fields stay available for sorting and
        /// sums, which the checks below rely on.
        /// </summary>
        public string Descargado => TrafficFormat.Bytes(BytesDescargados);
        public string Subido => TrafficFormat.Bytes(BytesSubidos);
        /// <summary>
        /// The only unlisted state, Desconocido, falls into the default branch and reads "Sin
        /// verificar".
        /// </summary>
        public string TextoPermiso => Permiso switch
        {
            EstadoPermiso.Permitido => "Permitido",
            EstadoPermiso.Bloqueado => "Bloqueado",
            EstadoPermiso.Revisar => "Revisar",
            _ => "Sin verificar"
        };
    }

    // Conserva el orden y la selección al sustituir las filas durante los refrescos automáticos.
    private sealed class ColeccionResumen : ObservableCollection<FilaResumen>
    {
        /// <summary>
        /// Replaces every row in one pass by writing to the inner Items list, which raises no
        /// per-item events, then announcing a single Reset. The collection instance never changes,
        /// so the grid's default view and its SortDescriptions stay attached across refreshes.
        /// CheckReentrancy throws if this is called from inside a CollectionChanged handler of the
        /// same collection.
        /// </summary>
        public void Reemplazar(IEnumerable<FilaResumen> filas)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (FilaResumen fila in filas)
            {
                Items.Add(fila);
            }

            // Count and the indexer name "Item[]" are the property notifications bindings listen
            // for; together with Reset they match what ObservableCollection raises for its own
            // changes.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// Last summary accepted for the current filter. It is kept when a request fails, so the table
    /// keeps its data, and it is emptied when the dates change.
    /// </summary>
    private ResumenAplicacion[] _resumenAplicaciones = [];
    private readonly ColeccionResumen _filas = new();
    private readonly TrafficHistoryClient? _client;
    /// <summary>
    /// True when no client was given, as in the render checks; Block_Click does nothing in that
    /// mode.
    /// </summary>
    private readonly bool _verification;
    private readonly Func<Task<FirewallListing>>? _consultarPermisos;
    /// <summary>
    /// Maps executable paths to whether their rule is complete, compared case-insensitively. Null
    /// means the listing was never read or its last read failed, and ObtenerPermiso then reports
    /// Desconocido for every row.
    /// </summary>
    private Dictionary<string, bool>? _bloqueosPorRuta;
    /// <summary>
    /// Injected by the checks to simulate slow, failing or held responses; otherwise it wraps the
    /// client.
    /// </summary>
    private readonly Func<CollectorRequest, Task<CollectorResponse>>? _solicitarHistorial;
    private readonly DispatcherTimer _temporizadorActualizacion;
    private bool _queryingHistory;
    private bool _changingFirewall;
    private bool _historialCargado;
    private bool _cerrada;
    /// <summary>
    /// Set when a user-driven query arrives while another query or a firewall change is running.
    /// The running loop in ConsultarHistorial, or Block_Click once it finishes, repeats the query.
    /// </summary>
    private bool _consultaPendiente;
    /// <summary>
    /// Bumped on every date change and on close. Each query pass captures it and discards its own
    /// result or error if it has moved in the meantime.
    /// </summary>
    private int _versionFiltro;
    private BlockedProgramsWindow? _blockedProgramsWindow;

    /// <summary>Prepara el historial local con un intervalo inicial de hoy.</summary>
    internal HistoryWindow(
        TrafficHistoryClient? client,
        Func<CollectorRequest, Task<CollectorResponse>>? solicitarHistorial = null,
        TimeSpan? intervaloActualizacion = null,
        Func<Task<FirewallListing>>? consultarPermisos = null)
    {
        _client = client;
        _verification = client is null;
        // With neither a delegate nor a client this stays null, and neither HistorialAbierto nor
        // ConsultarHistorial ever queries.
        _solicitarHistorial = solicitarHistorial ??
            (client is null ? null : new Func<CollectorRequest, Task<CollectorResponse>>(client.Request));
        // Same fallback for the firewall listing; when null, permissions are never checked and
        // rows stay "Sin verificar".
        _consultarPermisos = consultarPermisos ?? (client is null ? null : () => FirewallActions.Read(client));
        InitializeComponent();
        // Bound once; later refreshes mutate this same collection through Reemplazar.
        RowsGrid.ItemsSource = _filas;
        // The default range is the single day of today. No query fires here because the handlers
        // are attached later and _historialCargado is still false.
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
        // Background priority lets input and rendering run before a tick. The default interval is
        // 5 seconds.
        _temporizadorActualizacion = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = intervaloActualizacion ?? TimeSpan.FromSeconds(5)
        };
        _temporizadorActualizacion.Tick += ActualizacionProgramada;
        FromDate.SelectedDateChanged += FechasCambiadas;
        ToDate.SelectedDateChanged += FechasCambiadas;
        // The first query waits for Loaded, so the calendars set before Show are already in place
        // when it reads them.
        Loaded += HistorialAbierto;
        Activated += HistorialActivado;
        // Closing marks the window as closed and detaches every handler attached here.
        Closed += HistorialCerrado;
    }

    // Refresca el historial y los permisos al recuperar el foco.
    private async void HistorialActivado(object? remitente, EventArgs argumentos)
    {
        // Passes false so that an activation arriving while a query runs is dropped rather than
        // queued.
        await ConsultarHistorial(conservarSolicitudPendiente: false);
    }

    // La lista puede estar vacía; también puede llegar varios segundos después de la primera pintura.
    private async Task<FirewallListing?> ActualizarPermisos()
    {
        // Without a reader, _bloqueosPorRuta is left untouched.
        if (_consultarPermisos is null)
        {
            return null;
        }

        try
        {
            var listing = await _consultarPermisos();
            // The window may have closed during the await; its state is then left unchanged.
            if (_cerrada)
            {
                return null;
            }

            MostrarPermisos(listing);
            return listing;
        }
        catch (Exception)
        {
            // Any exception is swallowed here, so a failed listing never aborts the history query
            // that called this.
            if (!_cerrada)
            {
                // No se ha podido confirmar el estado actual; una marca anterior sería engañosa.
                _bloqueosPorRuta = null;
            }

            return null;
        }
    }

    // Un programa solo cuenta como bloqueado si su regla está completa.
    private void MostrarPermisos(FirewallListing lista)
    {
        // Paths are matched ignoring case, so a rule for "C:\BLOQUEADA\APP.EXE" also marks
        // "C:\Bloqueada\app.exe".
        var bloqueos = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (FirewallProgram elemento in lista.Programs)
        {
            // The first entry for a path stores its Complete flag. Any further entry for the same
            // path forces false, so two complete rules for app.exe still show Revisar.
            if (!bloqueos.TryAdd(elemento.AppPath, elemento.Complete))
            {
                // Si existieran reglas duplicadas, mostrar «Bloqueado» sería más engañoso que no afirmarlo.
                bloqueos[elemento.AppPath] = false;
            }
        }

        // The map is replaced rather than merged, so a rule missing from the new listing stops
        // marking its row.
        _bloqueosPorRuta = bloqueos;
    }

    private EstadoPermiso ObtenerPermiso(string rutaEjecutable)
    {
        if (_bloqueosPorRuta is null)
        {
            return EstadoPermiso.Desconocido;
        }

        // Matching uses the full path, so a file with the same name in another folder stays
        // Permitido.
        if (!_bloqueosPorRuta.TryGetValue(rutaEjecutable, out var complete))
        {
            return EstadoPermiso.Permitido;
        }

        return complete ? EstadoPermiso.Bloqueado : EstadoPermiso.Revisar;
    }

    // Comprobación end-to-end: los permisos iniciales, una consulta de datos lenta y una respuesta
    // tardía de un filtro anterior no pueden sustituir el último filtro solicitado.
    internal static async Task VerifyRender(string carpetaSalida)
    {
        // A null client leaves no request delegate, so Loaded starts neither the timer nor a
        // query, and the data is injected by hand.
        var ventana = new HistoryWindow(null);
        try
        {
            ventana._resumenAplicaciones =
            [
                new("Navegador de ejemplo", @"C:\Program Files\Aplicación de ejemplo\Versión instalada\Carpeta con un nombre largo para comprobar la ruta completa\browser.exe", 1_234_567_890L, 23_456_789L),
                new("Aplicación bloqueada", @"C:\Ejemplo\app.exe", 34_000_000L, 250_000L),
                new("Permiso pendiente de revisar", @"C:\Ejemplo\actualizador.exe", 120_000L, 10_000L)
            ];
            // app.exe has a complete rule and becomes Bloqueado, actualizador.exe an incomplete
            // one and becomes Revisar, and the unlisted browser stays Permitido.
            ventana.MostrarPermisos(new([
                new(@"C:\Ejemplo\app.exe", "app.exe", "Bloqueado: Internet y red local.", true),
                new(@"C:\Ejemplo\actualizador.exe", "actualizador.exe", "Bloqueo incompleto.", false)
            ], "Vista de prueba"));
            // No row is selected yet, so MostrarResumen selects the first row in view order, which
            // fills the path text and enables the buttons.
            ventana.MostrarResumen();
            ventana.StatusText.Text = "VISTA DE PRUEBA · consumo total del intervalo · 3 programas.";
            ventana.Show();
            // Comprueba el tamaño inicial y el mínimo: la tabla y la ruta deben verse completas.
            foreach (var minimo in new[] { false, true })
            {
                if (minimo)
                {
                    ventana.Width = ventana.MinWidth;
                    ventana.Height = ventana.MinHeight;
                }

                // The short delay lets the dispatcher finish layout and the selection events
                // before the checks read the controls.
                await Task.Delay(100);
                ventana.UpdateLayout();
                if (ventana.ExecutablePathText.Text != ventana._resumenAplicaciones[0].RutaEjecutable ||
                    !ventana.CopyPathButton.IsEnabled || !ventana.BlockButton.IsEnabled)
                {
                    throw new InvalidOperationException("El historial debe mostrar la ruta completa y permitir actuar sobre el ejecutable seleccionado.");
                }

                // Requires the grid to be at least 100 px tall and every column at least 90 px
                // wide.
                if (ventana.RowsGrid.ActualHeight < 100 || ventana.RowsGrid.Columns.Any(columna => columna.ActualWidth < 90))
                {
                    throw new InvalidOperationException($"La tabla del historial no cabe completa: alto {ventana.RowsGrid.ActualHeight}, columnas {string.Join(",", ventana.RowsGrid.Columns.Select(columna => columna.ActualWidth))}.");
                }

                // Setting SelectedIndex raises SelectionChanged synchronously, which rewrites the
                // path text checked next.
                ventana.RowsGrid.SelectedIndex = 1;
                if (ventana.ExecutablePathText.Text != ventana._resumenAplicaciones[1].RutaEjecutable)
                {
                    throw new InvalidOperationException("La selección del resumen debe conservar la ruta del ejecutable correcto.");
                }

                ventana.RowsGrid.SelectedIndex = 0;
                ventana.UpdateLayout();
                // Captures the whole window at 96 dpi into a PNG named after the size being
                // checked.
                var imagen = new RenderTargetBitmap((int)ventana.ActualWidth, (int)ventana.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                imagen.Render(ventana);
                var codificador = new PngBitmapEncoder();
                codificador.Frames.Add(BitmapFrame.Create(imagen));
                using var archivo = File.Create(Path.Combine(carpetaSalida, minimo ? "history-minimum.png" : "history.png"));
                codificador.Save(archivo);
            }

            await VerificarCalendarios(ventana, carpetaSalida);

            // With an empty summary there is no row to select, so SelectionChanged clears the path
            // and disables both actions.
            ventana._resumenAplicaciones = [];
            ventana.MostrarResumen();
            if (ventana.ExecutablePathText.Text.Length != 0 || ventana.CopyPathButton.IsEnabled || ventana.BlockButton.IsEnabled)
            {
                throw new InvalidOperationException("Una consulta sin resultados debe limpiar la ruta y desactivar las acciones del ejecutable anterior.");
            }
        }
        finally
        {
            // Closing in finally keeps a failed check from leaving the window open.
            ventana.Close();
        }

        await VerificarActualizacionAutomatica();
        await VerificarPermisosHistorial();
    }

    // Los permisos no pueden afirmar un bloqueo propio sin la lista de reglas ni tomar una ruta
    // parcial como ausencia de bloqueo por mantener una referencia anterior.
    private static async Task VerificarPermisosHistorial()
    {
        // Expected states: the first row is unlisted, the second is listed in upper case with a
        // complete rule, and the third has an incomplete rule.
        ResumenAplicacion[] resumen =
        [
            new("Permitida", @"C:\Permitida\app.exe", 300, 30),
            new("Bloqueada", @"C:\Bloqueada\app.exe", 200, 20),
            new("Incompleta", @"C:\Revisar\otra.exe", 100, 10)
        ];
        var permisos = new FirewallListing(
        [
            new("C:\\BLOQUEADA\\APP.EXE", "app.exe", "Bloqueado", true),
            new(@"C:\Revisar\otra.exe", "otra.exe", "Falta una regla", false)
        ], "Permisos simulados");
        // These locals are captured by the fake delegates, so changing them alters the next
        // simulated response.
        var falloPermisos = false;
        var falloHistorial = false;
        var retenerPermisos = false;
        var consultas = new List<CollectorRequest>();
        // RunContinuationsAsynchronously keeps SetResult from running the window's continuation
        // inline inside the check.
        var pendiente = new TaskCompletionSource<FirewallListing>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ventana = new HistoryWindow(null, solicitud =>
        {
            consultas.Add(solicitud);
            return falloHistorial
                ? Task.FromException<CollectorResponse>(new IOException("ERROR_HISTORIAL_DE_PRUEBA"))
                : Task.FromResult(new CollectorResponse("Consumo simulado", true, 0, 0, null,
                    false, null, null, false, null, null, resumen));
        }, TimeSpan.FromMilliseconds(80), () =>
            retenerPermisos ? pendiente.Task :
            falloPermisos ? Task.FromException<FirewallListing>(new IOException("ERROR_PERMISOS_DE_PRUEBA")) :
            Task.FromResult(permisos));
        var desde = DateTime.Today.AddDays(-4);
        var hasta = DateTime.Today.AddDays(-2);
        // Set before Show, while _historialCargado is false, so no query starts now and the first
        // query from Loaded uses these dates.
        ventana.FromDate.SelectedDate = desde;
        ventana.ToDate.SelectedDate = hasta;
        try
        {
            ventana.Show();
            await EsperarComprobacion(() => ventana._filas.Count == 3 && !ventana._queryingHistory, "No se cargaron los permisos del historial.");
            // Stopping the timer keeps the rows from being rebuilt while the cell templates are
            // inspected.
            ventana._temporizadorActualizacion.Stop();
            ventana.UpdateLayout();
            if (ventana._filas[0].Permiso != EstadoPermiso.Permitido ||
                ventana._filas[1].Permiso != EstadoPermiso.Bloqueado ||
                ventana._filas[2].Permiso != EstadoPermiso.Revisar)
            {
                throw new InvalidOperationException("Los permisos deben distinguir rutas completas, ignorar mayúsculas y conservar los bloqueos incompletos.");
            }

            var columna = (DataGridTemplateColumn)ventana.RowsGrid.Columns[0];
            // Expected visible element for rows 0 to 2 in order; every other element in the same
            // cell must be collapsed.
            string[] tipos = ["icoCandadoAbierto", "icoCandadoCerrado", "lblPermisoDesconocido"];
            for (var indice = 0; indice < tipos.Length; indice++)
            {
                var presentador = (ContentPresenter)columna.GetCellContent(ventana._filas[indice])!;
                foreach (var tipo in tipos)
                {
                    var icono = (FrameworkElement)columna.CellTemplate.FindName(tipo, presentador)!;
                    var visibilidad = tipo == tipos[indice] ? Visibility.Visible : Visibility.Collapsed;
                    if (icono.Visibility != visibilidad)
                    {
                        throw new InvalidOperationException("El icono de permiso no coincide con el estado real de la fila.");
                    }
                }
            }

            // A selection and a sort are set here so the next refresh can be checked for keeping
            // both.
            ventana.RowsGrid.SelectedItem = ventana._filas[1];
            var vista = CollectionViewSource.GetDefaultView(ventana._filas);
            vista.SortDescriptions.Add(new SortDescription(nameof(FilaResumen.TextoPermiso), ListSortDirection.Ascending));

            // An empty listing makes every row Permitido on the next timer-driven query.
            permisos = new FirewallListing([], "Bloqueo retirado");
            ventana._temporizadorActualizacion.Start();
            await EsperarComprobacion(() => ventana._filas.All(fila => fila.Permiso == EstadoPermiso.Permitido),
                "El permiso no se actualizó al retirar un bloqueo.");
            if (ventana.ExecutablePathText.Text != @"C:\Bloqueada\app.exe" ||
                ventana.FromDate.SelectedDate != desde ||
                ventana.ToDate.SelectedDate != hasta ||
                vista.SortDescriptions.Count != 1)
            {
                throw new InvalidOperationException("Cambiar los permisos debe conservar selección, fechas y ordenación.");
            }

            // When the listing read fails, _bloqueosPorRuta becomes null and every row turns
            // Desconocido, while the downloads still add up to 300 + 200 + 100 = 600.
            falloPermisos = true;
            await EsperarComprobacion(() => ventana._filas.All(fila => fila.Permiso == EstadoPermiso.Desconocido),
                "Un fallo de consulta no debe mostrar permisos antiguos como actuales.");
            if (ventana._filas.Sum(fila => fila.BytesDescargados) != 600 ||
                !ventana.StatusText.Text.Contains("verificar", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Un fallo de permisos debe conservar el consumo y mostrar que no se ha verificado el estado.");
            }

            falloPermisos = false;
            permisos = new FirewallListing([new(@"C:\Bloqueada\app.exe", "app.exe", "Bloqueado", true)], "Bloqueo creado");
            await EsperarComprobacion(() => ventana._filas.Single(fila =>
                    fila.RutaEjecutable == @"C:\Bloqueada\app.exe").Permiso ==
                EstadoPermiso.Bloqueado, "Los permisos no se recuperaron al volver la conexión.");
            ventana._temporizadorActualizacion.Stop();

            // Permissions are read before the summary request, so the empty listing is applied
            // even though the request fails, and the catch branch rebuilds the rows with the new
            // marks.
            falloHistorial = true;
            permisos = new FirewallListing([], "Bloqueo retirado");
            await ventana.ConsultarHistorial(conservarSolicitudPendiente: true);
            if (ventana._filas.Count != 3 || ventana._filas.Any(fila => fila.Permiso != EstadoPermiso.Permitido))
            {
                throw new InvalidOperationException("Los permisos deben actualizarse también si falla la consulta del consumo.");
            }

            // The expected bounds are the hour of local midnight at the start date and the Unix
            // seconds of local midnight after the end date, identical for every request.
            var inicio = TrafficRecord.Hour(new DateTimeOffset(DateTime.SpecifyKind(desde, DateTimeKind.Local)));
            var fin = new DateTimeOffset(DateTime.SpecifyKind(hasta.AddDays(1), DateTimeKind.Local)).ToUnixTimeSeconds();
            if (consultas.Any(solicitud => solicitud.FromUtc != inicio || solicitud.ToUtc != fin))
            {
                throw new InvalidOperationException("Actualizar los permisos no debe cambiar el filtro histórico.");
            }

            // Holding the listing leaves the query suspended inside ActualizarPermisos; once the
            // window is closed and the listing is released, the query must neither send a request
            // nor change the window.
            retenerPermisos = true;
            var pendienteHistorial = ventana.ConsultarHistorial(true);
            var consultasAntes = consultas.Count;
            var estadoAntes = ventana.StatusText.Text;
            ventana.Close();
            pendiente.SetResult(new FirewallListing(
            [
                new(@"C:\Bloqueada\app.exe", "app.exe", "Respuesta tardía", true)
            ], "Respuesta tardía"));
            await pendienteHistorial;
            if (consultas.Count != consultasAntes || ventana.StatusText.Text != estadoAntes ||
                ventana._filas.Any(fila => fila.Permiso != EstadoPermiso.Permitido) ||
                ventana._temporizadorActualizacion.IsEnabled)
            {
                throw new InvalidOperationException("Una consulta de permisos pendiente no debe modificar la ventana después de cerrarla.");
            }
        }
        finally
        {
            ventana.Close();
        }
    }

    // El temporizador del historial refresca la última consulta. La vista real se cierra con una
    // respuesta tardía pendiente y no debe consumir más solicitudes durante el proceso de cierre.
    private static async Task VerificarActualizacionAutomatica()
    {
        // Incremented on each served refresh, so the first row's download grows and shows that new
        // data arrived.
        var consumo = 100L;
        var solicitudes = new List<CollectorRequest>();
        var primera = new TaskCompletionSource<CollectorResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var segunda = new TaskCompletionSource<CollectorResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ultima = new TaskCompletionSource<CollectorResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var retenerSiguiente = false;
        var fallarSiguiente = false;
        ResumenAplicacion[] Resumen() =>
        [
            new("Uno", @"C:\Prueba\uno.exe", consumo, 10),
            new("Dos", @"C:\Prueba\dos.exe", 50L, 5)
        ];
        // The first two requests receive tasks the check completes by hand; later ones are held,
        // fail once, or return the summary.
        var ventana = new HistoryWindow(null, solicitud =>
        {
            solicitudes.Add(solicitud);
            if (solicitudes.Count == 1)
            {
                return primera.Task;
            }

            if (solicitudes.Count == 2)
            {
                return segunda.Task;
            }

            if (retenerSiguiente)
            {
                return ultima.Task;
            }

            if (fallarSiguiente)
            {
                fallarSiguiente = false;
                return Task.FromException<CollectorResponse>(new IOException("ERROR_TRANSITORIO_DE_PRUEBA"));
            }

            consumo++;
            return Task.FromResult(new CollectorResponse(
                "Actualización automática", true, 0, 0, null, false, null, null, false, null, null, Resumen()));
        }, TimeSpan.FromMilliseconds(80));
        var desde = DateTime.Today.AddDays(-4);
        var hasta = DateTime.Today.AddDays(-2);
        try
        {
            ventana.Show();
            // La primera consulta queda retenida para cambiar el filtro mientras sigue en curso.
            await EsperarComprobacion(() => solicitudes.Count == 1, "No se inició la consulta al abrir el historial.");
            // Changing dates while the first request is held bumps _versionFiltro, clears the rows
            // and queues a pending query instead of starting another.
            ventana.FromDate.SelectedDate = desde;
            ventana.ToDate.SelectedDate = hasta;
            // El cambio de fechas no debe lanzar otra consulta hasta que termine la primera.
            await Task.Delay(180);
            if (solicitudes.Count != 1)
            {
                throw new InvalidOperationException("Las consultas del historial no deben solaparse.");
            }

            // The failure belongs to the old filter, so the catch ignores it and the loop moves on
            // to the queued query, which becomes the second request.
            primera.SetException(new IOException("ERROR_DE_FILTRO_ANTERIOR"));
            await EsperarComprobacion(() => solicitudes.Count == 2, "No se consultó el filtro pendiente.");
            if (ventana.StatusText.Text.Contains("ERROR_DE_FILTRO_ANTERIOR", StringComparison.Ordinal) ||
                ventana._filas.Count != 0)
            {
                throw new InvalidOperationException("Un resultado antiguo no debe sobrescribir el nuevo filtro.");
            }

            segunda.SetResult(new CollectorResponse(
                "Filtro nuevo", true, 0, 0, null, false, null, null, false, null, null, Resumen()));
            await EsperarComprobacion(() => ventana._filas.Count == 2 && !ventana._queryingHistory,
                "No se presentó el resumen del nuevo filtro.");
            ventana.RowsGrid.SelectedItem = ventana._filas.Single(fila => fila.Ejecutable == "uno.exe");
            var vista = CollectionViewSource.GetDefaultView(ventana._filas);
            // Ascending by download puts dos.exe (50) before uno.exe (at least 101).
            vista.SortDescriptions.Add(new SortDescription(nameof(FilaResumen.BytesDescargados),
                ListSortDirection.Ascending));
            var consultasAntes = solicitudes.Count;
            // Waits for two timer-driven requests after the filter settled.
            await EsperarComprobacion(() => solicitudes.Count >= consultasAntes + 2,
                "El temporizador no actualiza el historial.");
            var inicio = TrafficRecord.Hour(new DateTimeOffset(DateTime.SpecifyKind(desde, DateTimeKind.Local)));
            var fin = new DateTimeOffset(DateTime.SpecifyKind(hasta.AddDays(1), DateTimeKind.Local)).ToUnixTimeSeconds();
            // The first request is skipped because it was sent with today's dates, before the
            // change.
            if (solicitudes.Skip(1).Any(solicitud =>
                    solicitud.FromUtc != inicio || solicitud.ToUtc != fin) ||
                ventana.FromDate.SelectedDate != desde || ventana.ToDate.SelectedDate != hasta)
            {
                throw new InvalidOperationException("La actualización automática debe conservar las fechas elegidas.");
            }

            if (ventana.ExecutablePathText.Text != @"C:\Prueba\uno.exe" || vista.SortDescriptions.Count != 1 ||
                vista.Cast<FilaResumen>().First().Ejecutable != "dos.exe" || consumo <= 100)
            {
                throw new InvalidOperationException("El refresco debe actualizar el consumo conservando la selección y la ordenación.");
            }

            // The timer is stopped so that the single planned failure is consumed by this direct
            // call.
            ventana._temporizadorActualizacion.Stop();
            fallarSiguiente = true;
            await ventana.ConsultarHistorial();
            if (ventana._filas.Count != 2 || ventana.ExecutablePathText.Text != @"C:\Prueba\uno.exe" ||
                !ventana.StatusText.Text.Contains("ERROR_TRANSITORIO_DE_PRUEBA", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Un error transitorio debe conservar los últimos datos y la selección.");
            }

            ventana._temporizadorActualizacion.Start();
            // Clearing a date empties the rows, and every later pass stops at the date check
            // without sending a request.
            ventana.FromDate.SelectedDate = null;
            consultasAntes = solicitudes.Count;
            await Task.Delay(180);
            if (solicitudes.Count != consultasAntes || ventana._filas.Count != 0 || ventana.BlockButton.IsEnabled)
            {
                throw new InvalidOperationException("Un filtro incompleto debe limpiar la tabla y esperar fechas válidas.");
            }

            ventana.FromDate.SelectedDate = desde;
            await EsperarComprobacion(() => ventana._filas.Count == 2 && !ventana._queryingHistory,
                "No se recuperó la consulta al corregir el filtro.");
            ventana._temporizadorActualizacion.Stop();

            // The next request is held so that the window can be closed while the query is still
            // in flight.
            retenerSiguiente = true;
            var pendienteHistorial = ventana.ConsultarHistorial();
            await EsperarComprobacion(() => ventana._queryingHistory, "No se inició la consulta para comprobar el cierre.");
            consultasAntes = solicitudes.Count;
            var estadoAntes = ventana.StatusText.Text;
            ventana.Close();
            ultima.SetResult(new CollectorResponse(
                "ESTA_RESPUESTA_NO_DEBE_APARECER", true, 0, 0, null, false, null, null, false, null, null, []));
            await pendienteHistorial;
            await Task.Delay(180);
            if (solicitudes.Count != consultasAntes || ventana.StatusText.Text != estadoAntes ||
                ventana._filas.Count != 2 || ventana._temporizadorActualizacion.IsEnabled)
            {
                throw new InvalidOperationException("Cerrar el historial debe detener las consultas e ignorar respuestas pendientes.");
            }
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>
    /// Polls the condition every 20 ms and throws with the given message after 4 seconds.
    /// </summary>
    private static async Task EsperarComprobacion(Func<bool> condicion, string mensaje)
    {
        // Espera a que se cumpla la condición con un límite de cuatro segundos.
        var tiempo = System.Diagnostics.Stopwatch.StartNew();
        while (!condicion())
        {
            if (tiempo.Elapsed > TimeSpan.FromSeconds(4))
            {
                throw new InvalidOperationException(mensaje);
            }

            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Opens each date picker, finds the popup named PART_Popup in its template, and renders the
    /// popup's content to a PNG.
    /// </summary>
    private static async Task VerificarCalendarios(HistoryWindow ventana, string carpetaSalida)
    {
        foreach (var picker in new[] { ventana.FromDate, ventana.ToDate })
        {
            picker.IsDropDownOpen = true;
            // Da tiempo a que se abra el calendario desplegable.
            await Task.Delay(120);
            // ApplyTemplate ensures the template exists before FindName is called on it.
            picker.ApplyTemplate();
            var popup = picker.Template.FindName("PART_Popup", picker) as Popup;
            if (popup?.Child is not FrameworkElement contenido)
            {
                throw new InvalidOperationException("No se ha desplegado el calendario del historial.");
            }

            contenido.UpdateLayout();
            var imagen = new RenderTargetBitmap((int)Math.Ceiling(contenido.ActualWidth),
                (int)Math.Ceiling(contenido.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            imagen.Render(contenido);
            var codificador = new PngBitmapEncoder();
            codificador.Frames.Add(BitmapFrame.Create(imagen));
            using var archivo = File.Create(Path.Combine(carpetaSalida,
                ReferenceEquals(picker, ventana.FromDate) ? "calendario-desde.png" : "calendario-hasta.png"));
            codificador.Save(archivo);
            picker.IsDropDownOpen = false;
        }
    }

    /// <summary>
    /// Timer ticks pass false, so a tick arriving during a busy query is dropped and not queued.
    /// </summary>
    private async void ActualizacionProgramada(object? remitente, EventArgs argumentos)
    {
        await ConsultarHistorial(conservarSolicitudPendiente: false);
    }

    // Inicia el refresco automático y la primera consulta al mostrarse la ventana.
    private async void HistorialAbierto(object? remitente, RoutedEventArgs argumentos)
    {
        // The guard makes the timer start and the first query happen only once, and never after
        // close.
        if (_historialCargado || _cerrada)
        {
            return;
        }

        _historialCargado = true;
        if (_solicitarHistorial is not null)
        {
            _temporizadorActualizacion.Start();
            await ConsultarHistorial();
        }
    }

    /// <summary>
    /// Bumping _versionFiltro makes any in-flight pass treat its result as stale; the timer stops
    /// and every handler attached in the constructor is removed.
    /// </summary>
    private void HistorialCerrado(object? remitente, EventArgs argumentos)
    {
        _cerrada = true;
        _consultaPendiente = false;
        _versionFiltro++;
        _temporizadorActualizacion.Stop();
        _temporizadorActualizacion.Tick -= ActualizacionProgramada;
        FromDate.SelectedDateChanged -= FechasCambiadas;
        ToDate.SelectedDateChanged -= FechasCambiadas;
        Loaded -= HistorialAbierto;
        Activated -= HistorialActivado;
        Closed -= HistorialCerrado;
    }

    /// <summary>
    /// Ignores date changes made before Loaded or after close. Otherwise it empties the table right
    /// away, so rows from the old range never sit under the new dates.
    /// </summary>
    private async void FechasCambiadas(object? sender, SelectionChangedEventArgs e)
    {
        if (!_historialCargado || _cerrada)
        {
            return;
        }

        _versionFiltro++;
        _resumenAplicaciones = [];
        MostrarResumen();
        await ConsultarHistorial();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ConsultarHistorial();
    }

    // Consulta el resumen del intervalo elegido; una petición aplazada se repite al terminar.
    private async Task ConsultarHistorial(bool conservarSolicitudPendiente = true)
    {
        // No query runs before Loaded, after close, or without a request delegate.
        if (_cerrada || !_historialCargado || _solicitarHistorial is null)
        {
            return;
        }

        // Callers other than the timer and activation use the default true, so their request is
        // queued. The |= keeps a dropped call from cancelling one that was already queued.
        if (_changingFirewall || _queryingHistory)
        {
            // Aplaza las consultas del usuario; las del temporizador se descartan.
            _consultaPendiente |= conservarSolicitudPendiente;
            return;
        }

        // Refresh and Block are disabled while the query runs.
        _queryingHistory = true;
        UpdateActionState();
        try
        {
            do
            {
                _consultaPendiente = false;
                var versionConsulta = _versionFiltro;
                // A range is valid when both dates are set, the end date is not before the start
                // date, and the span is at most 365 days; from 1 January to 31 December (364)
                // passes. The break leaves the loop with the pending flag already cleared.
                if (FromDate.SelectedDate is not { } fechaDesde || ToDate.SelectedDate is not { } fechaHasta ||
                    fechaHasta < fechaDesde || (fechaHasta - fechaDesde).TotalDays > 365)
                {
                    StatusText.Text = "Elige fechas válidas: hasta un año por consulta.";
                    break;
                }

                try
                {
                    // Permissions are refreshed first so the rows built below carry current marks;
                    // a failure here is absorbed inside ActualizarPermisos.
                    await ActualizarPermisos();
                    // In a do-while, continue jumps to the condition. After a date change the
                    // queued flag is set, so the loop runs again with the new dates; after close
                    // it exits.
                    if (_cerrada || versionConsulta != _versionFiltro)
                    {
                        continue;
                    }

                    // The range runs from local midnight of the start date to local midnight after
                    // the end date, so the last day is fully included; one day gives a 24-hour
                    // span.
                    var desde = new DateTimeOffset(DateTime.SpecifyKind(fechaDesde.Date, DateTimeKind.Local));
                    var hasta = new DateTimeOffset(DateTime.SpecifyKind(fechaHasta.Date.AddDays(1), DateTimeKind.Local));
                    var respuesta = await _solicitarHistorial(new("historial-resumen", TrafficRecord.Hour(desde),
                        hasta.ToUnixTimeSeconds()));
                    if (_cerrada || versionConsulta != _versionFiltro)
                    {
                        continue;
                    }

                    // A response without a summary is turned into an IOException, so the catch
                    // below reports it like any other failure.
                    _resumenAplicaciones = respuesta.ResumenAplicaciones ?? throw new IOException(
                        "Actualiza ¡ValriRel! y su servicio para consultar el consumo total por aplicación.");
                    MostrarResumen();
                    var recuento = _resumenAplicaciones.Length switch
                    {
                        0 => " · Sin datos guardados en estas fechas.",
                        1 => " · 1 programa.",
                        _ => $" · {_resumenAplicaciones.Length} programas."
                    };
                    // When the service flags truncation, the status explains that only the 5,000
                    // programs with the highest consumption are listed.
                    StatusText.Text = $"{respuesta.Status}{recuento}" +
                        (respuesta.Truncated ? " Se muestran los 5.000 programas con mayor consumo; reduce las fechas para consultar los demás." : "");
                    if (_bloqueosPorRuta is null)
                    {
                        StatusText.Text += " · No se han podido verificar los permisos actuales.";
                    }
                }
                catch (Exception fallo)
                {
                    // Errors from a stale filter or a closed window are ignored.
                    if (!_cerrada && versionConsulta == _versionFiltro)
                    {
                        // Rebuilds from the previous summary so the rows pick up the permission
                        // marks read before the failure.
                        MostrarResumen();
                        StatusText.Text = fallo is IOException &&
                            fallo.Message.Contains("[Código: REQUEST_COMMAND]", StringComparison.Ordinal)
                            ? "Actualiza ¡ValriRel! y su servicio para consultar el consumo total por aplicación."
                            : TrafficHistoryClient.DescribeError(fallo);
                        // Conserva a la vista los últimos datos recibidos.
                        if (_resumenAplicaciones.Length != 0)
                        {
                            StatusText.Text += " · Se mantienen los últimos datos recibidos.";
                        }
                    }
                }
            }
            while (_consultaPendiente && !_cerrada && !_changingFirewall);
        }
        finally
        {
            _queryingHistory = false;
            // After close the controls are left as they are.
            if (!_cerrada)
            {
                UpdateActionState();
            }
        }
    }
    // Reconstruye las filas conservando la selección y la posición de desplazamiento.
    private void MostrarResumen()
    {
        // The selection is remembered by path because every row is a new record after the rebuild.
        var rutaSeleccionada = (RowsGrid.SelectedItem as FilaResumen)?.RutaEjecutable;
        // The grid's ScrollViewer comes from its template and may not exist yet, in which case the
        // offsets default to 0.
        var scroll = BuscarElementoVisual<ScrollViewer>(RowsGrid);
        var filaManteniendoScroll = scroll?.VerticalOffset ?? 0;
        var columnaManteniendoScroll = scroll?.HorizontalOffset ?? 0;
        // The default view is used to pick a fallback row in its current sort order, not in raw
        // collection order.
        var vista = CollectionViewSource.GetDefaultView(_filas);
        _filas.Reemplazar(_resumenAplicaciones.Select(resumen =>
            new FilaResumen(resumen.Aplicacion, Path.GetFileName(resumen.RutaEjecutable),
                resumen.RutaEjecutable, resumen.BytesDescargados, resumen.BytesSubidos,
                ObtenerPermiso(resumen.RutaEjecutable))));
        // Reselects the row with the same path ignoring case, otherwise the first row in view
        // order, or none when the table is empty.
        RowsGrid.SelectedItem = _filas.FirstOrDefault(fila =>
            string.Equals(fila.RutaEjecutable, rutaSeleccionada, StringComparison.OrdinalIgnoreCase)) ??
            vista.Cast<FilaResumen>().FirstOrDefault();
        // Mantiene la posición al refrescar.
        RowsGrid.UpdateLayout();
        scroll?.ScrollToVerticalOffset(filaManteniendoScroll);
        scroll?.ScrollToHorizontalOffset(columnaManteniendoScroll);
    }

    // Primer descendiente del tipo pedido en el árbol visual, recorrido en profundidad.
    private static T? BuscarElementoVisual<T>(DependencyObject elemento) where T : DependencyObject
    {
        // Depth-first search in pre-order that returns the first match found; null when there is
        // none.
        for (var indice = 0; indice < VisualTreeHelper.GetChildrenCount(elemento); indice++)
        {
            var hijo = VisualTreeHelper.GetChild(elemento, indice);
            if ((hijo as T ?? BuscarElementoVisual<T>(hijo)) is { } encontrado)
            {
                return encontrado;
            }
        }

        return null;
    }

    private void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also runs after each rebuild, so the path and the copy button always follow the current
        // row.
        var seleccionada = RowsGrid.SelectedItem as FilaResumen;
        ExecutablePathText.Text = seleccionada?.RutaEjecutable ?? "";
        CopyPathButton.IsEnabled = !string.IsNullOrEmpty(seleccionada?.RutaEjecutable);
        UpdateActionState();
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (RowsGrid.SelectedItem is not FilaResumen seleccionada || string.IsNullOrEmpty(seleccionada.RutaEjecutable))
        {
            return;
        }

        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened.
            Clipboard.SetText(seleccionada.RutaEjecutable);
        }
        catch (ExternalException)
        {
            // Otra aplicación puede mantener bloqueado el portapapeles de forma temporal.
            StatusText.Text = "No se ha podido copiar. Puedes seleccionar la ruta y pulsar Ctrl+C.";
        }
    }

    /// <summary>
    /// Called after every change to the query, firewall or selection state, so the buttons never
    /// allow overlapping actions.
    /// </summary>
    private void UpdateActionState()
    {
        var selected = RowsGrid.SelectedItem as FilaResumen;
        RefreshButton.IsEnabled = !_queryingHistory && !_changingFirewall;
        BlockButton.IsEnabled = !_queryingHistory && !_changingFirewall && !string.IsNullOrEmpty(selected?.RutaEjecutable);
        BlockedProgramsButton.IsEnabled = !_changingFirewall;
        // La selección antigua no puede copiarse ni gestionarse mientras cambia el resultado.
        RowsGrid.IsEnabled = !_changingFirewall;
    }

    // Bloquea las conexiones del ejecutable elegido con permiso de administrador.
    private async void Block_Click(object sender, RoutedEventArgs e)
    {
        var selected = RowsGrid.SelectedItem as FilaResumen;
        // Does nothing in verification mode, while a query or another change is running, or when
        // no row is selected.
        if (_verification || _queryingHistory || _changingFirewall || selected is null)
        {
            return;
        }

        // The timer is stopped so no tick-driven query competes with the change.
        _temporizadorActualizacion.Stop();
        // While this flag is true, ConsultarHistorial only queues queries and the grid is
        // disabled.
        _changingFirewall = true;
        UpdateActionState();
        StatusText.Text = "Windows solicitará permiso para bloquear las conexiones…";
        var changed = false;
        try
        {
            try
            {
                // A false result keeps the status reporting that the administrator prompt was
                // cancelled.
                changed = await FirewallActions.Change(this, selected.RutaEjecutable, true);
                if (!changed)
                {
                    StatusText.Text = "No se han cambiado las conexiones: se ha cancelado el permiso de administrador.";
                }
            }
            catch (Exception fallo)
            {
                StatusText.Text = $"No se han podido bloquear las conexiones: {fallo.Message}";
            }
        }
        finally
        {
            // Los permisos se consultan aunque falle el cambio: Windows puede haber aplicado parte de las reglas.
            var listing = _cerrada ? null : await ActualizarPermisos();
            _changingFirewall = false;
            if (!_cerrada)
            {
                MostrarResumen();
                // On success the status reports the selected program's rule status and the listing
                // status, or warns that the listing could not be read or does not contain the
                // path. Otherwise the earlier message is kept.
                StatusText.Text = changed
                    ? listing is null
                        ? "Reglas guardadas; no se han podido verificar los permisos actuales."
                        : listing.Programs
                            .FirstOrDefault(elemento => string.Equals(elemento.AppPath, selected.RutaEjecutable,
                                StringComparison.OrdinalIgnoreCase)) is { } programa
                            ? $"{selected.Ejecutable}: {programa.Status}. {listing.Status}"
                            : "El cambio ha terminado, pero no aparecen las reglas. Consulta Programas bloqueados."
                    : StatusText.Text;

                UpdateActionState();
                // The timer restarts only when the window is still open.
                _temporizadorActualizacion.Start();
                // Repite la consulta aplazada durante el cambio.
                if (_consultaPendiente)
                {
                    await ConsultarHistorial();
                }
            }
        }
    }

    // Muestra los programas bloqueados en la ventana principal o en una ventana propia.
    private void BlockedPrograms_Click(object sender, RoutedEventArgs e)
    {
        // With a MainWindow owner, the owner's view is reused and no window is created here.
        if (Owner is MainWindow ventana)
        {
            ventana.ShowBlockedPrograms();
            return;
        }

        // At most one own window is kept; a second click brings it to the front.
        if (_blockedProgramsWindow is null)
        {
            _blockedProgramsWindow = new BlockedProgramsWindow(_client!, _verification)
            {
                Owner = this
            };
            // The reference is cleared when that window closes, so the next click creates a new
            // one.
            _blockedProgramsWindow.Closed += (_, _) => _blockedProgramsWindow = null;
            _blockedProgramsWindow.Show();
            return;
        }

        _blockedProgramsWindow.Activate();
    }
}
