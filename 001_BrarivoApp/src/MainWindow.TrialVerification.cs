/*
 * Drives two self-checking runs of the main window, one for a freshly started Pro trial and one
 * for a trial that has expired. Each run checks the license state, which navigation buttons are
 * visible and the text on the settings page. Each run builds a log through a local Check helper
 * that throws on the first failed condition, so the catch writes the partial log plus a FAIL
 * result file. Logs, result files and PNG captures go to the folder given by --output, or else to
 * the temp path. Both runs end by closing the window and shutting the application down, whatever
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    private void RunTrialUiVerification()
    {
        var output=GetArg("--output")??Path.GetTempPath();
        var log=new List<string>();
        // Check stops at the first false condition, and its label becomes the exception message,
        // so the FAIL log entry names the check that failed.
        void Check(bool condition,string label)
        {
            if(!condition)throw new InvalidOperationException(label);
            log.Add("OK "+label);
        }
        try
        {
            Check(_license.Features.State==LicenseState.Trial&&_license.Features.IsPro,"初回TrialでPro機能表を適用");
            Check(Navigation.Children.OfType<Button>().Where(b=>b.Tag?.ToString()=="比較"||b.Tag?.ToString()=="テンプレート").All(b=>b.Visibility==Visibility.Visible),"TrialでProナビゲーションを表示");
            Check(SaveViewButton.Visibility==Visibility.Visible&&CustomFieldsTab.Visibility==Visibility.Visible,"Trialで保存ビューとカスタム項目を表示");
            // Switches pages by hand: the page name is set and the schedule page hidden before
            // ShowOutputPage fills OtherPage. UpdateLayout then runs so the visual-tree walk below
            // finds the new buttons.
            _page="出力";
            SchedulePage.Visibility=Visibility.Collapsed;
            OtherPage.Visibility=Visibility.Visible;
            ShowOutputPage();
            UpdateLayout();
            Check(VisualChildren<Button>(OtherPage).Any(b=>b.Content?.ToString()?.Contains("PowerPoint")==true),"TrialでPowerPoint出力を表示");
            _page="設定";
            ShowSettingsPage();
            UpdateLayout();
            // All TextBlock texts on the settings page are joined with newlines, so one Contains
            // call can find each expected phrase, such as the 14 days left on a first-day trial.
            var settingsText=string.Join("\n",VisualChildren<TextBlock>(OtherPage).Select(x=>x.Text));
            Check(settingsText.Contains("Brarivo Pro Trial")&&settingsText.Contains("Trial残り 14日")&&settingsText.Contains("終了日時"),"設定画面でTrial残日数と期限を表示");
            Check(VisualChildren<Button>(OtherPage).Any(b=>b.Content?.ToString()=="シリアルキーを入力"),"Trial中もProシリアル入力可能");
            CaptureWindow(Path.Combine(output,"trial-settings.png"));
            Check(_license.TrialStartedNow,"初回Trialで歓迎案内を表示予定");
            // The notice callback closes the main window, and the finally block calls Close again
            // regardless.
            ShowTrialStartupNotice(dialog=>Close());
            File.WriteAllLines(Path.Combine(output,"trial-ui-verification.txt"),log);
            // PASS is written only after every check has succeeded, with the app version appended.
            File.WriteAllText(Path.Combine(output,"trial-result.txt"),"PASS "+AppVersion);
        }
        catch(Exception ex)
        {
            log.Add("FAIL "+ex);
            File.WriteAllLines(Path.Combine(output,"trial-ui-verification.txt"),log);
            File.WriteAllText(Path.Combine(output,"trial-result.txt"),"FAIL");
        }
        finally
        {
            // Runs on both pass and fail, so a verification run always exits instead of leaving
            // the window open.
            Close();
            Application.Current.Shutdown();
        }
    }

    private void RunExpiredUiVerification()
    {
        var output=GetArg("--output")??Path.GetTempPath();
        var log=new List<string>();
        void Check(bool condition,string label)
        {
            if(!condition)throw new InvalidOperationException(label);
            log.Add("OK "+label);
        }
        try
        {
            Check(_license.Features.State==LicenseState.Free&&_license.TrialExpiredNoticePending,"14日経過後の次回起動はFree、通知は未表示");
            Check(Navigation.Children.OfType<Button>().Where(b=>b.Tag?.ToString()=="比較"||b.Tag?.ToString()=="テンプレート").All(b=>b.Visibility==Visibility.Collapsed),"Trial終了後はProナビゲーションを非表示");
            // The dialog is captured inside the callback while it is showing, then closed through
            // its dispatcher queue rather than directly.
            ShowTrialStartupNotice(dialog=>
            {
                CaptureWindow(dialog,Path.Combine(output,"trial-expired-dialog.png"));
                dialog.Dispatcher.BeginInvoke(dialog.Close);
            });
            // The second condition builds a new LicenseService over the same data folder. The
            // check therefore covers the cleared notice flag as a later start would see it, not
            // only this instance.
            Check(!_license.TrialExpiredNoticePending&&!new LicenseService(_dataFolder,null).TrialExpiredNoticePending,"Trial終了案内は再起動後に再表示しない");
            _page="設定";
            SchedulePage.Visibility=Visibility.Collapsed;
            OtherPage.Visibility=Visibility.Visible;
            ShowSettingsPage();
            UpdateLayout();
            var settingsText=string.Join("\n",VisualChildren<TextBlock>(OtherPage).Select(x=>x.Text));
            Check(settingsText.Contains("Brarivo Free")&&settingsText.Contains("Pro Trialは終了"),"期限後の設定画面でFree継続を表示");
            CaptureWindow(Path.Combine(output,"trial-expired-settings.png"));
            File.WriteAllLines(Path.Combine(output,"trial-expired-verification.txt"),log);
            File.WriteAllText(Path.Combine(output,"expired-result.txt"),"PASS "+AppVersion);
        }
        catch(Exception ex)
        {
            log.Add("FAIL "+ex);
            File.WriteAllLines(Path.Combine(output,"trial-expired-verification.txt"),log);
            File.WriteAllText(Path.Combine(output,"expired-result.txt"),"FAIL");
        }
        finally
        {
            Close();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Renders the dialog's root content at 96 DPI into a bitmap sized by rounding its actual width
    /// and height up, so 400.4 by 300 becomes 401 by 300, then writes it as a PNG, overwriting any
    /// existing file. Content must be a FrameworkElement, or the cast throws.
    /// </summary>
    private static void CaptureWindow(Window dialog,string path)
    {
        var root=(FrameworkElement)dialog.Content;
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),(int)Math.Ceiling(root.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream=File.Create(path);
        encoder.Save(stream);
    }
}
