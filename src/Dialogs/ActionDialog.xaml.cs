/*
 * Shows the progress and the final report of an install, uninstall or update run over a list of
 * app packages. Worker_ProgressChanged and Worker_RunWorkerCompleted match the BackgroundWorker
 * event signatures; each progress report carries a Status whose Progress value decides which part
 * of the window SetStatus changes. Cancelling takes two steps: the Cancel button and the window X
 * only set a flag, and the yes/no question is asked at the next progress report while the main
 * window's PauseEvent is reset. After a terminal status the dialog keeps that status for the log
 * file, may offer a retry of the failed packages, and runs FinishProgress at most once.
 */
using System.ComponentModel;

using Microsoft.Win32;

using System.IO;
using System.Linq;
using System.Text;

using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.Dialogs
{
    public partial class ActionDialog : Window
    {
        /// <summary>
        /// Titulo da janela de desinstalacao (ou da limpeza de restos).
        /// </summary>
        private readonly string _uninstallTitle;

        /// <summary>
        /// Set by FinishRun and RetryButton_Click. Until it is true, the X only raises a cancel
        /// question, and the Cancel button asks instead of running FinishProgress.
        /// </summary>
        private bool Finished;
        /// <summary>
        /// Cancel request waiting for the next Worker_ProgressChanged call, which shows the
        /// question and clears it. No question appears until the worker reports progress again.
        /// </summary>
        private bool ShouldAskUserToCancel;
        /// <summary>
        /// Only CancelAsync is called on it here, and only after the user confirms the cancel
        /// question.
        /// </summary>
        public BackgroundWorker Worker { get; set; }
        /// <summary>
        /// Run through RunFinishProgressOnce, so a Cancel click after the finish and the later
        /// Closed event together invoke it only once.
        /// </summary>
        public Action FinishProgress { get; set; }
        /// <summary>
        /// Packages from the last uninstall failures that have a real package; handed to
        /// RetryRequested by the Retry button.
        /// </summary>
        private List<AppPackageVM> _failedPackages;
        /// <summary>
        /// Last terminal Status seen by ShowTerminalExtras; the Save log button writes its report
        /// and does nothing while it is null.
        /// </summary>
        private Status _lastResult;

        /// <summary>
        /// Any value other than Install or Update gets the uninstall texts throughout this class.
        /// </summary>
        private ActionType _ActionType { get; set; }
        /// <summary>
        /// Flags that pick the scope phrases of the uninstall text; null adds no scope phrase.
        /// </summary>
        private AppPackage.RemovalType? _RemovalType { get; set; }

        /// <summary>Pedido de repeticao das apps que falharam.</summary>
        public Action<List<AppPackageVM>> RetryRequested { get; set; }




        /// <summary>
        /// Sets the title and the Action text once, from the action and the scope. Progress reports
        /// that arrive later may replace the Action text.
        /// </summary>
        public ActionDialog(ActionType actionType, AppPackage.RemovalType? removalType, bool leftoversOnly = false)
        {
            // Creates the named elements (Action, progress bars, boxes) used below, so it must run
            // before anything touches them.
            InitializeComponent();

            //centrar a janela
            this.CenterWindow();

            //apagar dialog quando fecha
            this.Closed += Window_Closed;

            // Stored before the texts are chosen, because the branches below read the field, not
            // the parameter.
            _ActionType = actionType;

            // Only the uninstall branch reads this to add scope phrases; install and update ignore
            // it.
            _RemovalType = removalType;

            //titulo da janela de desinstalacao, e da fase de limpeza de restos
            _uninstallTitle = leftoversOnly
                ? Properties.Resources.PackageDialog_Title_Remove
                : Properties.Resources.PackageDialog_Title_Uninstall;

            //alterar dependendo da acao a executar
            if (_ActionType == ActionType.Install)
            {
                // Install: fixed title and action text, with no scope phrases.
                Title = Properties.Resources.PackageDialog_Title_Install;
                Action.SetFormattedText(Properties.Resources.ActionDialog_Action_Install);
            }
            else if (_ActionType == ActionType.Update)
            {
                // Update: its own resource texts, also without scope phrases.
                Title = Properties.Resources.Winget_UpdateDialog_Title;
                Action.SetFormattedText(Properties.Resources.Winget_UpdateDialog_Action);
            }
            else
            {
                // Uninstall and any other action type: the title keeps the leftovers choice made
                // above.
                Title = _uninstallTitle;

                // The phrases are appended in the fixed order current user, all users, machine.
                var deleteText = Properties.Resources.ActionDialog_Action_Uninstall;
                // Despite its name, this means "a phrase is already appended", so the next one
                // needs a separator.
                var hasCurrentUser = false;

                // A null scope compares as null, not true, so no phrase is added.
                if(_RemovalType?.HasFlag(AppPackage.RemovalType.CurrentUser) == true)
                {
                    // Example: CurrentUser | Machine gives the uninstall text, then the
                    // current-user phrase, then the separator, then the machine phrase.
                    deleteText += Properties.Resources.ActionDialog_Action_Uninstall_CurrentUser;
                    hasCurrentUser = true;
                }

                // The all-users phrase gets a separator only if the current-user phrase came
                // before it.
                if (_RemovalType?.HasFlag(AppPackage.RemovalType.AllUsers) == true)
                {
                    if (hasCurrentUser)
                    { //se o texto anterior possui algo, adicionar o separador ( , )
                        deleteText += Properties.Resources.ActionDialog_Action_Uninstall_Separator;
                    }
                    deleteText += Properties.Resources.ActionDialog_Action_Uninstall_AllUser;

                    // Set again so that a following machine phrase also gets a separator.
                    hasCurrentUser = true;
                }

                // Machine is the last phrase, so the flag is not updated after it.
                if (_RemovalType?.HasFlag(AppPackage.RemovalType.Machine) == true)
                {
                    if (hasCurrentUser)
                    { //se o texto anterior possui algo, adicionar o separador ( , )
                        deleteText += Properties.Resources.ActionDialog_Action_Uninstall_Separator;
                    }
                    deleteText += Properties.Resources.ActionDialog_Action_Uninstall_Machine;
                }

                // SetFormattedText is used instead of a plain assignment for every Action text in
                // this class.
                Action.SetFormattedText(deleteText);
            }
        }

        /// <summary>
        /// Applies one progress report to the window. Running and CurrentAppProgress update the
        /// live bars; the terminal cases hide the live parts and show the result, lists, scope and
        /// extras. An unknown Progress value falls to default and changes nothing except the scope
        /// check above it.
        /// </summary>
        public void SetStatus(Status status)
        {
            // o ambito pedido nao se aplica: mostra apenas o titulo da desinstalacao
            if (status.ScopeNotApplicable && _ActionType == ActionType.Uninstall)
            {
                // The switch below may still replace this text in the same call, for example on
                // Finished.
                Action.SetFormattedText(_uninstallTitle);
            }

            // The cases switch on Progress, so each Status changes only the part of the window
            // that matches its stage.
            switch (status.Progress)
            {
                // Values with no case of their own are ignored.
                default:
                    break;

                // Start of a new app: overall counter, bar, name and icon, and a per-app bar
                // reset.
                case Status.ProgressType.Running:

                    //define que esta a trabalhar a app n de n total
                    AppsCount.Text = string.Format(Properties.Resources.ActionDialog_AppsCount_Msg, status.CurrentCount, status.TotalCount);
                    // Maximum is set before Value on every report, so a growing total never caps
                    // the value at an old maximum.
                    AppsCountProgressBar.Maximum = status.TotalCount; //define o max da barra com o n de total de apps
                    // Example: CurrentCount 3 and TotalCount 10 fill the bar three tenths.
                    AppsCountProgressBar.Value = status.CurrentCount; //apps ja processadas define o valor atual


                    //define o nome da app atual
                    CurrentApp.Text = status.AppName;

                    //define o icon da app com base no icon internal
                    IconControl.DataContext = status.Package;

                    // Passing null and null makes the bar indeterminate and hides the status text
                    // left from the previous app.
                    SetCurrentAppProgress(null, null); //volta a progresso indeterminada por app

                    // Running changes no Action text; the action line keeps what the constructor
                    // set.
                    break;

                // Per-app progress from the worker; a null percent keeps the bar indeterminate.
                case Status.ProgressType.CurrentAppProgress:

                    //progresso por app
                    SetCurrentAppProgress(status.CurrentAppPercent, status.CurrentAppStatus);

                    // The overall counter is left as the last Running report set it.
                    break;

                // Also sent locally by Worker_ProgressChanged right after the user confirms the
                // cancel question.
                case Status.ProgressType.CancelledByUser:

                    // Update is checked first, then Install; any other type gets the uninstall
                    // cancel text.
                    Action.SetFormattedText(_ActionType == ActionType.Update
                        ? Properties.Resources.Winget_UpdateDialog_CancelledByUser
                        : _ActionType == ActionType.Install
                            ? Properties.Resources.ActionDialog_Action_Install_CancelledByUser
                            : Properties.Resources.ActionDialog_Action_Uninstall_CancelledByUser);

                    //esconde a info da app atual porque foi cancelado pelo utilizador
                    CurrentAppGrid.Visibility = Visibility.Hidden;

                    // The overall bar stays visible and the Cancel button is not changed here;
                    // FinishRun changes it later.
                    break;

                // The run stopped on an error; the message box shows the Status ErrorMessage with
                // no list.
                case Status.ProgressType.AbortedByError:

                    // Same action-type order as the cancel case above.
                    Action.SetFormattedText(_ActionType == ActionType.Update
                        ? Properties.Resources.Winget_UpdateDialog_Error
                        : _ActionType == ActionType.Install
                            ? Properties.Resources.ActionDialog_Action_Install_Error
                            : Properties.Resources.ActionDialog_Action_Uninstall_Error);

                    // The error mark is shown and the current-app area is hidden, but the overall
                    // progress stays visible.
                    StatusError.Visibility = Visibility.Visible;
                    CurrentAppGrid.Visibility = Visibility.Hidden;

                    // The description label keeps whatever text it already had; only its
                    // visibility changes here.
                    ActionDialog_Message_Desc.Visibility = Visibility.Visible;
                    ActionDialog_MessageBox.Visibility = Visibility.Visible;
                    // A null ErrorMessage leaves the box empty.
                    ActionDialog_Message.Text = status.ErrorMessage;

                    break;

                // One package is done: deselect it and refresh it so its row shows the new state.
                // No dialog text changes.
                case Status.ProgressType.FinishedPackage:

                    // A Status without a package is ignored here.
                    if (status.Package != null)
                    {
                        status.Package.Deselect();
                        status.Package.Refresh();
                    }

                    // This case does not touch the counters; the next Running report moves them.
                    break;


                // The whole run succeeded: result text, done mark, removed-names list and the
                // terminal extras.
                case Status.ProgressType.Finished:

                    // Install and update use a fixed text; uninstall builds its text from the
                    // counts.
                    string resultText;
                    // Update is checked first, so its text wins over the others.
                    if (_ActionType == ActionType.Update)
                    {
                        resultText = Properties.Resources.Winget_UpdateDialog_Finished;
                    }
                    else if (_ActionType == ActionType.Install)
                    {
                        // The install text has no counts.
                        resultText = Properties.Resources.ActionDialog_Action_Install_Finished;
                    }
                    else
                    {
                        // apps com reinicio pendente que nao foram removidas
                        int rebootOnly = PendingRestartOnlyCount(status);

                        // Example: RebootNames {A, B} and RemovedNames {A} give rebootOnly 1, so
                        // the text shows RemovedCount and 1.
                        if (rebootOnly > 0)
                        {
                            // RemovedCount comes from the Status; it is not counted from
                            // RemovedNames.
                            resultText = string.Format(Properties.Resources.ActionDialog_Result_RemovedAndRestart,
                                status.RemovedCount, rebootOnly);
                        }
                        else
                        {
                            // With no pending-restart apps, the text uses TotalCount; exactly 1
                            // picks the singular text.
                            resultText = status.TotalCount == 1
                                ? Properties.Resources.ActionDialog_Result_Removed_1
                                : string.Format(Properties.Resources.ActionDialog_Result_Removed_N, status.TotalCount);
                        }
                    }

                    // This replaces any scope-not-applicable title set at the top of the method.
                    Action.SetFormattedText(resultText);

                    // Both the overall and the current-app progress are hidden, leaving only the
                    // result.
                    StatusDone.Visibility = Visibility.Visible;
                    CurrentAppGrid.Visibility = Visibility.Hidden;
                    // Only the overall bar and its label; the current-app grid was hidden on the
                    // line above.
                    HideOverallProgress();
                    // Skipped when RemovedNames is null or empty, so the box stays hidden.
                    ShowNameList(Properties.Resources.ActionDialog_Removed_Label, status.RemovedNames);
                    // Must run on every terminal status so _lastResult is set for the Save log
                    // button.
                    ShowTerminalExtras(status);
                    // Done. Closing and FinishProgress wait for FinishRun and the user.
                    break;

                // The run ended with some failures. Uninstall and install list them; update, or a
                // status without Failures, shows a fixed text.
                case Status.ProgressType.FinishedWithErrors:

                    // Same hiding as Finished, but with the error mark.
                    StatusError.Visibility = Visibility.Visible;
                    CurrentAppGrid.Visibility = Visibility.Hidden;
                    // This hides only the overall bar and counter; the current-app grid was hidden
                    // above.
                    HideOverallProgress();

                    // Failures must not be null; otherwise the generic update text is used even
                    // for an uninstall.
                    if (_ActionType == ActionType.Uninstall && status.Failures != null)
                    {
                        // resumo no titulo e lista detalhada (app + motivo) nas caixas
                        var failedCount = status.Failures.Count;
                        // apps com reinicio pendente que nao foram removidas
                        var rebootOnly = PendingRestartOnlyCount(status);

                        // Example: 5 removed, 1 pending restart and 2 failures use the restart
                        // variant with the values 5, 1 and 2.
                        Action.SetFormattedText(rebootOnly > 0
                            ? string.Format(Properties.Resources.ActionDialog_Result_IssuesAndRestart,
                                status.RemovedCount, rebootOnly, failedCount)
                            : string.Format(Properties.Resources.ActionDialog_Result_Issues,
                                status.RemovedCount, failedCount));

                        // The failure list is written to the same box ShowNameList uses, so the
                        // removed names are not listed in this case.
                        ActionDialog_Message_Desc.Text = Properties.Resources.ActionDialog_Skipped_Label;
                        ActionDialog_Message_Desc.Visibility = Visibility.Visible;
                        ActionDialog_MessageBox.Visibility = Visibility.Visible;
                        // One line per failure, as app name and reason. A failure without a
                        // package gives an empty name, because concatenating null yields an empty
                        // string.
                        ActionDialog_Message.Text = string.Join(Environment.NewLine,
                            status.Failures.Select(f => "•  " + f.DisplayName + " — " + f.Reason));

                        // falhas com package real: permitir repeticao
                        _failedPackages = status.Failures.Where(f => f.Package != null).Select(f => f.Package).ToList();
                        // The Retry button appears only when at least one failure has a package to
                        // retry.
                        if (_failedPackages.Count > 0)
                        {
                            // It is hidden otherwise; RetryButton_Click disables it after one
                            // click.
                            RetryButton.Visibility = Visibility.Visible;
                        }
                    }
                    else if (_ActionType == ActionType.Install && status.Failures != null)
                    {
                        // install: lista das apps que falharam
                        Action.SetFormattedText(string.Format(Properties.Resources.ActionDialog_Install_Result_Issues,
                            status.RemovedCount, status.Failures.Count));

                        // Same list as uninstall, but no retry and no restart count.
                        ActionDialog_Message_Desc.Text = Properties.Resources.ActionDialog_Skipped_Label;
                        ActionDialog_Message_Desc.Visibility = Visibility.Visible;
                        ActionDialog_MessageBox.Visibility = Visibility.Visible;
                        // Reuses the app-and-reason line format from the uninstall branch.
                        ActionDialog_Message.Text = string.Join(Environment.NewLine,
                            status.Failures.Select(f => "•  " + f.DisplayName + " — " + f.Reason));
                    }
                    else
                    {
                        // Also reached by an uninstall or install whose Failures is null.
                        Action.SetFormattedText(Properties.Resources.Winget_UpdateDialog_FinishedWithErrors);
                    }
                    // Saves the status for the log and shows the scope, reboot and save options
                    // for every branch above.
                    ShowTerminalExtras(status);
                    // As with Finished, the window stays open until the user closes it.
                    break;
            }
        }

        /// <summary>Esconde a barra/etiqueta do progresso geral (apps n de m) nos estados terminais.</summary>
        private void HideOverallProgress()
        {
            // Hidden instead of collapsed, so the layout keeps its space.
            AppsCountProgressBar.Visibility = Visibility.Hidden;
            // A later Running status sets the values but does not show these again.
            AppsCount.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Mostra a lista dos produtos afetados na caixa de detalhe (formato "•  nome", um por linha),
        /// com o titulo de secao dado. Nao faz nada se vier vazia.
        /// </summary>
        private void ShowNameList(string label, List<string> names)
        {
            // A null or empty list leaves the label and box unchanged and hidden.
            if (names == null || names.Count == 0) return;

            // The same box is used for failures, so the caller chooses which list is shown.
            ActionDialog_Message_Desc.Text = label;
            ActionDialog_Message_Desc.Visibility = Visibility.Visible;
            ActionDialog_MessageBox.Visibility = Visibility.Visible;
            // Example: {"A", "B"} gives two lines, each starting with the bullet and two spaces.
            ActionDialog_Message.Text = string.Join(Environment.NewLine, names.Select(n => "•  " + n));
        }

        /// <summary>Apps com reinicio pendente que NAO foram efetivamente removidas.</summary>
        internal static int PendingRestartOnlyCount(Status status)
        {
            // No reboot names means 0, even when the removed names are missing.
            if (status.RebootNames == null || status.RebootNames.Count == 0) return 0;

            // A null removed list counts as empty. The comparison is ordinal, so names differing
            // only in case do not match.
            var removed = new HashSet<string>(status.RemovedNames ?? new List<string>(), StringComparer.Ordinal);
            // Each reboot name not found among the removed names counts, so a name repeated in
            // RebootNames counts each time.
            return status.RebootNames.Count(n => !removed.Contains(n));
        }

        /// <summary>
        /// Rodape do campo de acao: ambito (uninstall) + caixa de reinicio e "Guardar log do relatorio"
        /// quando ha algo a reportar (reinicio pendente, falhas ou removidos).
        /// </summary>
        private void ShowTerminalExtras(Status status)
        {
            // Stored first, so the Save log button has a result even when nothing below is shown.
            _lastResult = status;

            // No scope means no caption; install and update runs may leave it null.
            if (status.RemovalType != null)
            {
                // Label and scope text are joined with one space.
                ScopeCaption.Text = string.Format("{0} {1}", Properties.Resources.ActionDialog_Scope_Label, ScopeText(status.RemovalType));
                ScopeCaption.Visibility = Visibility.Visible;
            }

            // The reboot box shows a count notice, a blank line, then one bulleted line per name.
            if (status.RebootNames != null && status.RebootNames.Count > 0)
            {
                RebootLabel.Text = Properties.Resources.ActionDialog_Reboot_Label;
                // The count is RebootNames.Count, including names that were also removed.
                RebootMessage.Text = string.Format(Properties.Resources.ActionDialog_Restart_Notice, status.RebootNames.Count)
                    + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, status.RebootNames.Select(n => "•  " + n));
                RebootBox.Visibility = Visibility.Visible;
            }

            // Save log appears when any of the three lists has at least one entry; an empty result
            // offers no log.
            if ((status.Failures != null && status.Failures.Count > 0)
                || (status.RebootNames != null && status.RebootNames.Count > 0)
                || (status.RemovedNames != null && status.RemovedNames.Count > 0))
            {
                SaveLogButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// One scope text for a flag set: Machine wins over AllUsers, and anything else, including
        /// no flags, reads as current user.
        /// </summary>
        private static string ScopeText(AppPackage.RemovalType? removalType)
        {
            // The callers here check for null first, so this guard only covers other calls.
            if (removalType == null) return string.Empty;

            var type = removalType.Value;
            // Example: AllUsers | Machine gives the machine text.
            if (type.HasFlag(AppPackage.RemovalType.Machine)) return Properties.Resources.ActionDialog_Scope_Machine;
            if (type.HasFlag(AppPackage.RemovalType.AllUsers)) return Properties.Resources.ActionDialog_Scope_AllUsers;

            // Reached for CurrentUser alone and for a value with none of the checked flags.
            return Properties.Resources.ActionDialog_Scope_CurrentUser;
        }

        /// <summary>
        /// Writes the text report of the last terminal status to a file the user picks.
        /// </summary>
        private void SaveLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to save before a terminal status has reached ShowTerminalExtras.
            if (_lastResult == null) return;

            // The default name has a local date and time stamp, so repeated saves suggest
            // different names.
            var dialog = new SaveFileDialog
            {
                Filter = "Log file (*.log)|*.log|Text file (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = ".log",
                FileName = $"IxlaRa_removal_{DateTime.Now:yyyyMMdd_HHmmss}.log"
            };

            // ShowDialog returns a nullable bool; anything but true, including cancel, stops here.
            if (dialog.ShowDialog(this) != true) return;

            // Write errors such as a locked file or a denied path are caught and shown, not thrown
            // on.
            try
            {
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(dialog.FileName, BuildRunReport(_lastResult), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The window stays open, so the user can try saving again.
                MessageBoxEx.Show(string.Format(Properties.Resources.ActionDialog_SaveLog_Error, ex.Message),
                    Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a plain-text report: app name, a header line with the local time, the scope if
        /// any, then sections for removed, reboot-pending and skipped apps.
        /// </summary>
        private string BuildRunReport(Status status)
        {
            var report = new StringBuilder();

            report.AppendLine(Properties.Resources.ApplicationName);
            // The timestamp is the time of saving, not of the run.
            report.AppendLine($"{Properties.Resources.ActionDialog_SaveLog_Header} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            // The same scope text as the caption, from ScopeText.
            if (status.RemovalType != null)
            {
                report.AppendLine($"{Properties.Resources.ActionDialog_Scope_Label} {ScopeText(status.RemovalType)}");
            }

            // A blank line separates the header from the sections.
            report.AppendLine();

            // Each section is written only when its list has entries, and each ends with a blank
            // line.
            if (status.RemovedNames != null && status.RemovedNames.Count > 0)
            {
                report.AppendLine(Properties.Resources.ActionDialog_Removed_Label);
                foreach (var name in status.RemovedNames) report.AppendLine($"  - {name}");
                report.AppendLine();
            }

            // Reboot names are listed as they are, including names also in the removed section.
            if (status.RebootNames != null && status.RebootNames.Count > 0)
            {
                report.AppendLine(Properties.Resources.ActionDialog_Reboot_Label);
                foreach (var name in status.RebootNames) report.AppendLine($"  - {name}");
                report.AppendLine();
            }

            // Failures are written as name and reason; a failure with no package has an empty
            // name.
            if (status.Failures != null && status.Failures.Count > 0)
            {
                report.AppendLine(Properties.Resources.ActionDialog_Skipped_Label);
                foreach (var failure in status.Failures) report.AppendLine($"  - {failure.DisplayName} — {failure.Reason}");
                report.AppendLine();
            }

            // Sections appear in the fixed order removed, reboot, skipped.
            return report.ToString();
        }

        /// <summary>
        /// Alterna a barra por app entre a percentagem real (com descritivo) e
        /// o modo indeterminado (valor null).
        /// </summary>
        private void SetCurrentAppProgress(int? percent, string statusText)
        {
            // A percent switches to determinate mode and clamps the value to 0..100; for example
            // 130 shows 100 and -5 shows 0.
            if (percent != null)
            {
                CurrentAppProgressBar.IsIndeterminate = false;
                // Maximum is fixed at 100 so the value reads as a percentage.
                CurrentAppProgressBar.Maximum = 100;
                CurrentAppProgressBar.Value = Math.Max(0, Math.Min(100, percent.Value));
            }
            else
            {
                // Null percent leaves Value as it was; only the mode changes.
                CurrentAppProgressBar.IsIndeterminate = true;
            }

            // Any non-empty text is shown, whatever the percent is.
            if (!string.IsNullOrEmpty(statusText))
            {
                CurrentAppStatus.Text = statusText;
                CurrentAppStatus.Visibility = Visibility.Visible;
            }
            else if (percent == null && statusText == null)
            {
                CurrentAppStatus.Text = string.Empty;
                CurrentAppStatus.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Evento do botão Cancel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            //desativa o botão depois de clicado
            CancelButton.IsEnabled = false;


            // After the finish the button acts as Close and runs FinishProgress. Before that, it
            // only queues the cancel question.
            if (Finished == true) //se já está concluído
            {
                // The guard inside keeps a later Closed event from running it again.
                RunFinishProgressOnce();
            }
            else //se ainda está a ocorrer o processo
            {
                // The button stays disabled until Worker_ProgressChanged has asked the question or
                // FinishRun runs.
                this.ShouldAskUserToCancel = true;
            }
        }

        /// <summary>
        /// Dispara o callback de fim de processo (atualiza a lista) uma unica vez.
        /// </summary>
        private void RunFinishProgressOnce()
        {
            // The flag is set before the callback, so a call made while the callback runs returns
            // at once.
            if (_finishProgressDone) return;
            _finishProgressDone = true;

            FinishProgress?.Invoke();
        }

        /// <summary>
        /// True once FinishProgress has been started; never cleared.
        /// </summary>
        private bool _finishProgressDone;
        /// <summary>
        /// Set by RetryButton_Click only when there are packages to retry.
        /// </summary>
        private bool _closingForRetry;

        private void Window_Closed(object sender, EventArgs e)
        {
            // so no fecho real (botao Close ou fecho com processo terminado) — no retry
            // fica para repeticao
            if (Finished && !_closingForRetry)
            {
                // A close before Finished does not run the callback, and a close for a retry skips
                // it too.
                RunFinishProgressOnce();
            }
        }

        /// <summary>
        /// Repetir: fecha o relatorio e re-lanca as falhas (callback RetryRequested).
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot run the retry twice.
            RetryButton.IsEnabled = false;

            // Copied before Close, which raises Closing and Closed.
            var failed = _failedPackages;

            // Set before Close so Window_Closing does not cancel the close or ask about
            // cancelling.
            Finished = true;
            // With no packages to retry, the close counts as a normal one and FinishProgress runs.
            _closingForRetry = failed?.Count > 0;
            // Closed runs during this call, so both flags above must already be set.
            Close();

            if (failed?.Count > 0)
            {
                // Called after the window has closed, with the list kept from the last failures.
                RetryRequested?.Invoke(failed);
            }
        }

        /// <summary>
        /// UserState must carry a Status for this cast. The report is shown first, then any cancel
        /// request queued by the Cancel button or the X is handled.
        /// </summary>
        public void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var status = (Status)e.UserState;
            this.SetStatus(status);

            //verificar se tem que mostrar alerta para cancelar processo
            if (this.ShouldAskUserToCancel)
            {
                // Reset before the question and Set again on both answers, so the event is not
                // left reset.
                MainWindow.Instance?.PauseEvent?.Reset();
                this.ShouldAskUserToCancel = false;

                // The question is modal, so this handler waits for the answer.
                if (MessageBoxEx.Show(Properties.Resources.ActionDialog_Cancel_Msg,
                                    Properties.Resources.ActionDialog_Cancel_Title,
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // CancelAsync only requests the stop; the cancelled text is shown right away
                    // by the local Status below.
                    Worker?.CancelAsync();
                    MainWindow.Instance?.PauseEvent?.Set();
                    // A local Status with only Progress set, so this call changes just the cancel
                    // text and the current-app grid.
                    this.SetStatus(new Status { Progress = Status.ProgressType.CancelledByUser });
                }
                else
                {
                    // No: the run goes on with the same state.
                    MainWindow.Instance?.PauseEvent?.Set();
                }

                // Re-enabled for both answers, so the user can ask again.
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// e.Cancelled is passed on to FinishRun.
        /// </summary>
        public void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // FinishRun is public, so a run may also be finished without a BackgroundWorker.
            FinishRun(e.Cancelled);
        }

        /// <summary>
        /// Turns the Cancel button into an enabled Close button and marks the run finished; the
        /// result texts come from earlier SetStatus calls.
        /// </summary>
        public void FinishRun(bool cancelled)
        {
            //atualiza info, e define finished como concluido
            CancelButton.IsEnabled = true;
            // The same button now runs FinishProgress through CancelButton_Click.
            CancelButton.Content = Properties.Resources.Button_Close;
            // From here the X closes the window and Closed runs FinishProgress.
            this.Finished = true;

            // The window and the Action element are handed to AutomationHelper after the state has
            // changed.
            AutomationHelper.SetState(this, "Finished");
            AutomationHelper.Announce(Action);
        }

         
        /// <summary>
        /// Evento do fechar janela (X)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //ao clicar no 'X' a fechar a janela
            //e o processo ainda não acabou
            if (!Finished)
            {
                //mostra a mensagem porque quer cancelar
                this.ShouldAskUserToCancel = true;

                //cancela o evento de fechar do 'x'
                e.Cancel = true;

                //no Worker_ProgressChanged é perguntado
                //se quer mesmo cancelar
            }
        }

        /// <summary>
        /// One progress report from the worker. Only the fields that the Progress case reads are
        /// used; the others may stay at their defaults.
        /// </summary>
        public class Status
        {
            /// <summary>
            /// 1-based position shown in the counter and used as the bar value.
            /// </summary>
            public int CurrentCount { get; set; }
            /// <summary>
            /// Bar maximum; on Finished, also the count in the removal text without pending
            /// restarts.
            /// </summary>
            public int TotalCount { get; set; }
            /// <summary>
            /// Null when no package is set.
            /// </summary>
            public string AppName => Package?.DisplayName;
            public AppPackageVM Package { get; set; }
            /// <summary>
            /// Defaults to Running, the enum value 0.
            /// </summary>
            public ProgressType Progress { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Null means indeterminate; other values are clamped to 0..100.
            /// </summary>
            public int? CurrentAppPercent { get; set; }
            public string CurrentAppStatus { get; set; }
            /// <summary>
            /// Reported count, independent of RemovedNames.
            /// </summary>
            public int RemovedCount { get; set; }
            /// <summary>
            /// Names for the removed list, the report and the reboot-only count.
            /// </summary>
            public List<string> RemovedNames { get; set; }
            /// <summary>
            /// Names needing a restart, matched to RemovedNames by ordinal comparison.
            /// </summary>
            public List<string> RebootNames { get; set; }
            /// <summary>
            /// Null hides the scope caption and leaves it out of the report.
            /// </summary>
            public AppPackage.RemovalType? RemovalType { get; set; }
            /// <summary>
            /// For an uninstall, replaces the action text with the uninstall title.
            /// </summary>
            public bool ScopeNotApplicable { get; set; }
            /// <summary>
            /// Read only by the FinishedWithErrors case, the log report and the Save log check.
            /// </summary>
            public List<UninstallFailure> Failures { get; set; }

            /// <summary>
            /// SetStatus treats Finished, FinishedWithErrors and AbortedByError as end states; the
            /// other values are live updates.
            /// </summary>
            public enum ProgressType
            {
                Running = 0,
                CurrentAppProgress = 1,
                CancelledByUser = 2,
                FinishedPackage = 3,
                Finished = 4,
                FinishedWithErrors = 5,
                AbortedByError = 6,
            }
        }

        /// <summary>
        /// One skipped app with its reason; a null package gives a null name and is left out of a
        /// retry.
        /// </summary>
        public sealed class UninstallFailure
        {
            public AppPackageVM Package { get; set; }
            public string Reason { get; set; }
            /// <summary>
            /// Read when building the failure lines and the report.
            /// </summary>
            public string DisplayName => Package?.DisplayName;
        }

        /// <summary>
        /// SetStatus checks Update and Install; every other value takes the uninstall texts.
        /// </summary>
        public enum ActionType
        {
            Install = 0,
            Uninstall = 1,
            Update = 2,
        }
    }
}
