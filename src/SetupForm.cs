using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Runs Install as soon as it is shown. While Install runs, its button and closing the window
/// cancel, and the window closes once the rollback is done. After a success it starts AirPoint
/// and closes; after a failure it shows the message and offers Retry.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly Label status = new Label {
        Location = new Point(12, 12), Size = new Size(396, 48)
    };
    private readonly ProgressBar bar = new ProgressBar {
        Location = new Point(12, 64), Size = new Size(396, 20), Minimum = 0, Maximum = 100
    };
    private readonly Button button = new Button {
        Location = new Point(333, 96), Size = new Size(75, 25)
    };
    /// <summary>
    /// Set only while Install runs.
    /// </summary>
    private CancellationTokenSource cancellation;

    internal SetupForm()
    {
        Text = "AirPoint Setup";
        ClientSize = new Size(420, 133);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.AddRange(new Control[] { status, bar, button });
        button.Click += (sender, e) => {
            if (cancellation != null) { cancellation.Cancel(); } else { RunInstall(); }
        };
        Shown += (sender, e) => RunInstall();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (cancellation != null) {
            cancellation.Cancel();
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    private async void RunInstall()
    {
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        button.Text = "Cancel";
        var progress = new Progress<Tuple<int, string>>(report => {
            bar.Value = report.Item1;
            status.Text = report.Item2;
        });
        try {
            await Task.Run(() => Installer.Install(progress, token));
            cancellation = null;
            Installer.Launch();
        } catch (Exception error) {
            cancellation = null;
            // Install checks for cancellation only up to its report for 91, so a cancel can still
            // end in another failure; the window closes all the same once Install has returned.
            bool cancelled = token.IsCancellationRequested;
            if (!(error is OperationCanceledException && cancelled)) { Installer.Log(error); }
            if (!cancelled) {
                status.Text = error.Message + " Details are in " + Installer.LogPath + ".";
                button.Text = "Retry";
                return;
            }
        }
        Close();
    }
}
