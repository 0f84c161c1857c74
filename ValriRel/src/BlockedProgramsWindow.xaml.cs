/*
 * Lists the programs that have ValriRel blocking rules, lets the user copy a program's full path,
 * and removes the block for the selected program. Refresh and Unblock_Click both set the shared
 * _busy flag through SetBusy, which disables the refresh button and grid, and hold it until they
 * finish. Both reload through LoadPrograms and DisplayPrograms, which keep the selection by path.
 * In verification mode, refresh and unblock return at once, and VerifyRender fills the window with
 * sample rows, checks its layout and saves PNG snapshots.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValriRel.Firewall;
using ValriRel.Services;

namespace ValriRel;

public partial class BlockedProgramsWindow : Window
{
  private readonly bool _verification;
  private readonly TrafficHistoryClient? _client;
  private FirewallProgram[] _programs = [];
  private bool _busy;

  internal BlockedProgramsWindow(TrafficHistoryClient? client = null, bool verification = false)
  {
    _verification = verification;
    _client = client;
    InitializeComponent();
    // The list reloads each time the window is activated; Refresh returns early while _busy is
    // set, so an activation during an unblock does not start a second load.
    if (!verification) Activated += async (_, _) => await Refresh();
  }

  private async void Refresh_Click(object sender, RoutedEventArgs e) => await Refresh();

  private async Task Refresh()
  {
    if (_busy || _verification) return;
    // The path is captured before the reload so DisplayPrograms can select the same program in the
    // new listing.
    var selectedPath = (ProgramsGrid.SelectedItem as FirewallProgram)?.AppPath;
    SetBusy(true);
    StatusText.Text = "Consultando programas bloqueados…";
    try { await LoadPrograms(selectedPath); }
    catch (Exception error)
    {
      // On failure the grid is emptied so rows from an earlier load cannot be acted on.
      DisplayPrograms(new FirewallListing([], string.Empty), null);
      StatusText.Text = "No se han podido consultar los programas bloqueados: " + error.Message;
    }
    finally { SetBusy(false); }
  }

  private async Task LoadPrograms(string? selectedPath, string? message = null)
  {
    var listing = await FirewallActions.Read(_client);
    DisplayPrograms(listing, selectedPath);
    // The status joins the optional message, the listing status and a count; for example, message
    // "A", status "B" and two programs give "A · B · 2 programas.".
    StatusText.Text = (string.IsNullOrEmpty(message) ? "" : message + " · ")
      + listing.Status + (_programs.Length == 0
        ? " · No hay programas con reglas de bloqueo de ValriRel."
        : $" · {_programs.Length} programas.");
  }

  private void DisplayPrograms(FirewallListing listing, string? selectedPath)
  {
    _programs = listing.Programs;
    ProgramsGrid.ItemsSource = _programs;
    // Paths are matched ignoring case, and the first row is the fallback; an empty listing leaves
    // no selection, so UpdateSelection disables both buttons.
    ProgramsGrid.SelectedItem = _programs.FirstOrDefault(program =>
      string.Equals(program.AppPath, selectedPath, StringComparison.OrdinalIgnoreCase)) ?? _programs.FirstOrDefault();
    UpdateSelection();
  }

  private void ProgramsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

  private void UpdateSelection()
  {
    var program = ProgramsGrid.SelectedItem as FirewallProgram;
    ExecutablePathText.Text = program?.AppPath ?? string.Empty;
    CopyPathButton.IsEnabled = !string.IsNullOrEmpty(program?.AppPath);
    // Copying stays available while busy, but unblocking needs an idle window.
    UnblockButton.IsEnabled = !_busy && !string.IsNullOrEmpty(program?.AppPath);
  }

  private void SetBusy(bool busy)
  {
    _busy = busy;
    RefreshButton.IsEnabled = !busy;
    ProgramsGrid.IsEnabled = !busy;
    // Recomputing the selection makes the unblock button follow the new busy state.
    UpdateSelection();
  }

  private async void Unblock_Click(object sender, RoutedEventArgs e)
  {
    if (_verification || _busy || ProgramsGrid.SelectedItem is not FirewallProgram selectedProgram) return;
    SetBusy(true);
    StatusText.Text = "Windows solicitará permiso para retirar el bloqueo…";
    try
    {
      bool changed;
      // A false result is reported below as a cancelled administrator prompt.
      try { changed = await FirewallActions.Change(this, selectedProgram.AppPath, false); }
      catch (Exception error)
      {
        var failedState = "No se ha podido completar la retirada del bloqueo: " + error.Message;
        // The list is reloaded even after a failure so it shows the rules that still exist; if
        // that reload also fails, only the status line is updated.
        try { await LoadPrograms(selectedProgram.AppPath, failedState); }
        catch { StatusText.Text = failedState + " · Pulsa Refrescar para comprobar las reglas restantes."; }
        // Returning here still runs the outer finally, which clears the busy state.
        return;
      }
      if (!changed)
      {
        StatusText.Text = "No se ha cambiado el bloqueo: se ha cancelado el permiso de administrador.";
        return;
      }
      try
      {
        await LoadPrograms(
          selectedProgram.AppPath,
          "Se han retirado las reglas de bloqueo de ValriRel para " + selectedProgram.Executable
        );
      }
      catch (Exception error)
      {
        // The rules were removed but the current list is unknown, so stale rows are cleared.
        DisplayPrograms(new FirewallListing([], string.Empty), null);
        StatusText.Text = "Se han retirado las reglas, pero no se ha podido actualizar la lista: " + error.Message;
      }
    }
    finally { SetBusy(false); }
  }

  private void CopyPath_Click(object sender, RoutedEventArgs e)
  {
    if (ProgramsGrid.SelectedItem is not FirewallProgram program || string.IsNullOrEmpty(program.AppPath)) return;
    // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, so the user
    // is given a manual alternative.
    try { Clipboard.SetText(program.AppPath); }
    catch (ExternalException) { StatusText.Text = "No se ha podido copiar. Puedes seleccionar la ruta y pulsar Ctrl+C."; }
  }

  internal static async Task VerifyRender(string output)
  {
    var window = new BlockedProgramsWindow(verification: true);
    try
    {
      var fixtures = new[]
      {
        new FirewallProgram(
          @"C:\Program Files\Aplicación de ejemplo\Versión instalada\Carpeta con un nombre largo para comprobar la ruta completa\browser.exe",
          "browser.exe",
          "Bloqueado: entrada y salida",
          true
        ),
        new FirewallProgram(
          @"C:\Program Files\Aplicación de ejemplo\update.exe",
          "update.exe",
          "Bloqueo incompleto: falta salida",
          false
        ),
        new FirewallProgram(
          @"C:\Ejemplo\app.exe",
          "app.exe",
          "Bloqueado: entrada y salida",
          true
        )
      };
      window.DisplayPrograms(new FirewallListing(fixtures, "Vista de prueba"), fixtures[0].AppPath);
      window.StatusText.Text = "VISTA DE PRUEBA · datos simulados para comprobar el diseño.";
      window.Show();
      // The first pass uses the default size and the second uses the minimum size, so one PNG is
      // written for each.
      foreach (var minimum in new[] { false, true })
      {
        if (minimum)
        {
          window.Width = window.MinWidth;
          window.Height = window.MinHeight;
        }
        // The short delay lets the window finish its pending layout before sizes are read.
        await Task.Delay(100);
        window.UpdateLayout();
        // The grid fails the check if it is under 100 pixels tall or if any column is under 100
        // pixels wide.
        if (window.ProgramsGrid.ActualHeight < 100 ||
            window.ProgramsGrid.Columns.Any(column => column.ActualWidth < 100))
          throw new InvalidOperationException("La tabla de programas bloqueados no cabe completa.");
        window.ProgramsGrid.SelectedItem = fixtures[1];
        if (window.ExecutablePathText.Text != fixtures[1].AppPath)
          throw new InvalidOperationException("Al seleccionar otro programa debe cambiar la ruta completa.");
        // Reversing the rows moves the selected program to a new position, so the check below
        // passes only if selection follows the path rather than the index.
        window.DisplayPrograms(
          new FirewallListing([.. fixtures.Reverse()], "Vista de prueba"),
          fixtures[1].AppPath
        );
        if (window.ProgramsGrid.SelectedItem is not FirewallProgram selected ||
            selected.AppPath != fixtures[1].AppPath)
          throw new InvalidOperationException("La selección debe conservarse por ruta al actualizar la lista.");
        // The original order and selection are restored so both snapshots show the same state.
        window.DisplayPrograms(new FirewallListing(fixtures, "Vista de prueba"), fixtures[0].AppPath);
        window.UpdateLayout();
        // The bitmap is rendered at 96 DPI, and its pixel size is the window's actual size with
        // fractions dropped.
        var bitmap = new RenderTargetBitmap(
          (int)window.ActualWidth,
          (int)window.ActualHeight,
          96,
          96,
          PixelFormats.Pbgra32
        );
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(
          output,
          minimum ? "blocked-programs-minimum.png" : "blocked-programs.png"
        ));
        encoder.Save(stream);
      }
    }
    finally
    {
      // Closing in finally means a failed check does not leave the window open.
      window.Close();
    }
  }
}
