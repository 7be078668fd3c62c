/*
 * Shows a modal dialog that asks for agreement to NVIDIA's terms, runs an install delegate with
 * progress and cancellation, and then checks the result through a find delegate. The `active`
 * token source is the shared state: while it is set, the dialog counts as busy, closing turns into
 * cancellation, and late progress reports are ignored. `DownloadAsync`'s finally block resets that
 * state and closes the window once the install has succeeded or a requested close is pending.
 * `Ensure` is the entry point, and it returns `Ready` after the modal loop ends.
 */
#nullable disable
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalraTra.Core;
namespace DalraTra.App;
// Optionaler NVIDIA-Download: Lizenzzustimmung, Fortschritt, Abbruch und Fehlerstatus.
internal sealed class AiUpscaleInstallDialog
{
 internal StudioDialog Window { get; }
 internal CheckBox Agreement { get; }
 internal Button DownloadButton { get; }
 internal TextBlock Status { get; }
 internal bool Ready { get; private set; }
 /// <summary>
 /// Busy is derived only from the token source, so clearing `active` in `DownloadAsync`'s finally
 /// block is what ends the busy state.
 /// </summary>
 internal bool Busy => active != null;
 private readonly ProgressBar progress; private readonly Func<string> find; private readonly Func<IProgress<double>, CancellationToken, Task> install; private CancellationTokenSource active; private bool closeWhenCancelled;
 internal AiUpscaleInstallDialog(Window owner, Func<string> find = null, Func<IProgress<double>, CancellationToken, Task> install = null)
 {
  Agreement = new CheckBox { Margin = new Thickness(0,10,0,10) };
  Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) };
  progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, Margin = new Thickness(0,8,0,8) };
  // Both delegates default to `AiUpscaleRuntime` but can be replaced through the constructor.
  this.find = find ?? AiUpscaleRuntime.Find; this.install = install ?? AiUpscaleRuntime.InstallAsync;
  Window = new StudioDialog(owner, UiStrings.T("KI-Erweiterung herunterladen","Download AI extension"),650);
  Window.Text(UiStrings.T("Für die gewählte KI-Vergrößerung fehlt das optionale NVIDIA-Modul: 416 MiB Download, etwa 700 MiB lokal. Deine Exportauswahl bleibt erhalten; danach geht es direkt mit dem Speichern weiter.","The selected AI enlargement needs the optional NVIDIA module: 416 MiB download, around 700 MiB locally. Your export choices are retained; saving continues immediately afterwards."));
  Window.Text(UiStrings.T("Das Zusatzmodul wird direkt von NVIDIA geladen. Dabei wird deine IP-Adresse an NVIDIA übermittelt; deine Medien werden nicht hochgeladen. Für das Modul gelten zusätzlich die NVIDIA-Software- und Modellbedingungen. Die Lizenztexte werden mitgespeichert.","The optional module downloads directly from NVIDIA, which receives your IP address. Your media is not uploaded. NVIDIA software and model terms also apply. License texts are saved with the module."));
  // A failure to launch the browser is shown in the status line instead of propagating out of the
  // click handler.
  void Link(string de,string en,string url) { Window.Button(UiStrings.T(de,en), () => { try { Process.Start(new ProcessStartInfo(url){UseShellExecute=true}); } catch(Exception ex){Status.Text=ex.Message;} }, null,true); }
  Link("NVIDIA-Softwarebedingungen öffnen ↗","Open NVIDIA software terms ↗","https://www.nvidia.com/en-us/agreements/enterprise-software/nvidia-software-license-agreement/");
  Link("Produktbedingungen öffnen ↗","Open product terms ↗","https://www.nvidia.com/en-us/agreements/enterprise-software/product-specific-terms-for-ai-products/");
  Link("Modellbedingungen öffnen ↗","Open model terms ↗","https://www.nvidia.com/en-us/agreements/enterprise-software/nvidia-open-model-license/");
  Agreement.Content = UiStrings.T("Ich stimme den NVIDIA-Bedingungen für dieses Zusatzmodul zu.","I agree to NVIDIA's terms for this optional module.");
  Window.Body.Children.Add(Agreement); Window.Body.Children.Add(progress); Window.Body.Children.Add(Status);
  DownloadButton = Window.Button(UiStrings.T("Herunterladen und fortfahren","Download and continue"), () => DownloadAsync(), null, false);
  var cancel = Window.Button(UiStrings.T("Abbrechen","Cancel"), Window.Close,null,true); Window.FixedActions(DownloadButton,cancel);
  // Checking the box enables download only when no install is running, and unchecking always
  // disables it.
  Agreement.Checked += (_,_) => DownloadButton.IsEnabled=!Busy; Agreement.Unchecked += (_,_) => DownloadButton.IsEnabled=false;
  // Closing during a download is refused and turned into a cancel request; `closeWhenCancelled`
  // makes `DownloadAsync`'s finally block close the window after the install task ends.
  Window.Closing += (_,e) => { if(active!=null){ e.Cancel=true; closeWhenCancelled=true; active.Cancel(); Status.Text=UiStrings.T("Download wird abgebrochen …","Cancelling download …"); } };
 }
 internal async Task DownloadAsync()
 {
  // Guards against starting a second install and against starting without agreement.
  if (Busy || Agreement.IsChecked != true) return;
  // The checkbox is locked so agreement cannot be withdrawn mid-install.
  active = new CancellationTokenSource(); DownloadButton.IsEnabled=false; Agreement.IsEnabled=false; progress.Value=0; closeWhenCancelled=false;
  try {
   // Progress reports are fractions from 0 to 1, matching the bar's range; 0.42 is shown as 42 %
   // by the P0 format. The Busy check drops reports that arrive after the finally block has
   // already written the final status.
   await install(new Progress<double>(v => { if (Busy) { progress.Value=v; Status.Text=UiStrings.T($"KI-Erweiterung laden und prüfen: {v:P0}",$"Downloading and checking AI extension: {v:P0}"); } }), active.Token);
   // An install that returns normally after cancellation was requested is still reported as
   // cancelled.
   active.Token.ThrowIfCancellationRequested();
   // A null result from find means the install could not be confirmed; the IOException goes to the
   // general catch and is shown as an error.
   if (find() == null) throw new IOException(UiStrings.T("Die installierte Erweiterung konnte nicht bestätigt werden. Bitte erneut versuchen.","The installed extension could not be verified. Please try again."));
   Ready = true;
  } catch (OperationCanceledException) { Status.Text=UiStrings.T("Download abgebrochen. Exportauswahl bleibt erhalten.","Download cancelled. Export choices are retained."); }
  catch (Exception ex) { Status.Text=UiStrings.Error(ex.Message); }
  finally { active.Dispose(); active=null; Agreement.IsEnabled=true; DownloadButton.IsEnabled=Agreement.IsChecked==true; if(Ready || closeWhenCancelled) Window.Close(); }
 }
 /// <summary>
 /// Returns true without any UI when the runtime is already found. Otherwise it is true only if the
 /// dialog completed a verified install, and false after cancel, close or error.
 /// </summary>
 internal static bool Ensure(Window owner)
 {
  if (AiUpscaleRuntime.Find() != null) return true;
  var dialog = new AiUpscaleInstallDialog(owner);
  dialog.Window.ShowDialog();
  return dialog.Ready;
 }
}
