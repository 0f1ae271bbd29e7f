/*
 * Starts the tray program, or, with a "--hatde-demo" argument, runs a self-test of the
 * HatDeOverlay animation instead. The test plays one cue, waits for its timeline to finish, and
 * logs frame and pixel counts via Diag. It then asks the user whether the cat was seen and, if
 * not, whether a plain orange probe window was. Normal startup uses a named mutex so only the
 * first process keeps running. Later processes hand any OAuth callback URL to it through
 * pending_url.txt and wake it through the named show event, while the first process installs
 * exception logging and runs TrayContext.
 */
using System.Drawing;
using System.Windows.Forms;
using TalneTec.Core;

namespace TalneTec.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        int demoAt = Array.IndexOf(args, "--hatde-demo");
        if (demoAt >= 0)
        {
            ApplicationConfiguration.Initialize();
            // tùy chọn: mốc của bài thử (mặc định 5)
            int milestone = demoAt + 1 < args.Length && int.TryParse(args[demoAt + 1], out int parsed) ? parsed : 5;
            // The second argument is the milestone times 60, so the default 5 passes 300.
            HatDeCue probe = HatDeCue.Make(milestone, milestone * 60L);
            Diag.Log("HATDE_DEMO", $"bắt đầu tự kiểm tra, mốc {milestone}, phiên bản {Application.ProductVersion}");
            // On failure TryPlay leaves its reason in LastError, which both the log and the
            // message box report.
            bool shown = HatDeOverlay.TryPlay(probe, demo: true);
            if (!shown)
            {
                Diag.Log("HATDE_DEMO_RESULT", "THẤT BẠI: " + HatDeOverlay.LastError);
                MessageBox.Show("Hạt Dẻ KHÔNG hiện được.\nLý do: " + HatDeOverlay.LastError + "\n\nNhật ký: " + Diag.PathName, "TalneTec");
                return;
            }
            long length = new HatDeTimeline(probe.Sequence, false).TotalMs;
            // The timer fires 800 ms after the cue's full timeline, e.g. a 4000 ms timeline quits
            // after 4800 ms, so the check runs only once playback has ended.
            var quit = new System.Windows.Forms.Timer { Interval = (int)length + 800 };
            quit.Tick += delegate
            {
                quit.Stop();
                // Drawing counts as working only with more than 5 frames, no recorded error and
                // over 1000 opaque pixels.
                bool drew = HatDeOverlay.FramesDrawn > 5 && HatDeOverlay.LastError == "" && HatDeOverlay.OpaquePixels > 1000;
                Diag.Log("HATDE_DEMO_RESULT", (drew ? "ĐÃ VẼ" : "LỖI") + ": " + HatDeOverlay.FramesDrawn + " khung, " + HatDeOverlay.OpaquePixels + " điểm ảnh có hình, " + HatDeOverlay.LastError);
                bool seen = MessageBox.Show("Bạn có vừa NHÌN THẤY mèo Hạt Dẻ ở góc dưới bên phải màn hình không?", "TalneTec - thử Hạt Dẻ", MessageBoxButtons.YesNo) == DialogResult.Yes;
                Diag.Log("HATDE_DEMO_SEEN", seen ? "CÓ thấy" : "KHÔNG thấy");
                if (!seen)
                {
                    // Ô MÀU CAM cứng ở ĐÚNG vùng của mèo. Kết quả ba trường hợp nói thẳng chỗ
                    // hỏng: ô hiện mà mèo không hiện = riêng đường vẽ trong suốt; ô cũng không
                    // hiện = Windows không hiện được cửa sổ của app này.
                    Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
                    // The probe is 440 by 194 pixels, flush with the working area's bottom and 12
                    // pixels in from its right edge.
                    using var probeForm = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true, ShowInTaskbar = false, BackColor = Color.FromArgb(217, 115, 91), Bounds = new Rectangle(work.Right - 452, work.Bottom - 194, 440, 194) };
                    probeForm.Controls.Add(new Label { Text = "Ô THỬ TalneTec", ForeColor = Color.White, Font = new Font("Segoe UI", 22, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                    probeForm.Show();
                    bool probeSeen = MessageBox.Show("Bạn có thấy Ô MÀU CAM ghi \"Ô THỬ TalneTec\" ở góc dưới bên phải không?", "TalneTec - thử Hạt Dẻ", MessageBoxButtons.YesNo) == DialogResult.Yes;
                    Diag.Log("HATDE_DEMO_PROBE", probeSeen ? "CÓ thấy ô thử" : "KHÔNG thấy ô thử");
                    MessageBox.Show("Kết quả: mèo KHÔNG thấy, ô thử " + (probeSeen ? "CÓ" : "KHÔNG") + " thấy, " + HatDeOverlay.FramesDrawn + " khung, " + HatDeOverlay.OpaquePixels + " điểm ảnh.\nHãy chụp hộp này gửi lại.", "TalneTec - thử Hạt Dẻ");
                }
                Application.Exit();
            };
            quit.Start();
            // Runs a message loop with no main form; only the timer's Application.Exit ends it.
            Application.Run();
            return;
        }
        // Passing true asks to own the mutex; firstInstance is false when another process in this
        // session already created it.
        using var mutex = new Mutex(true, "Local\\TalneTec.SingleInstance", out bool firstInstance);

        // The event is auto-reset, so each Set releases one waiting thread and then resets by
        // itself.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\TalneTec.Show");

        // Gọi lại từ Google đến như ĐỐI SỐ dòng lệnh (Process.Start). Nếu không, lần thứ hai sẽ
        // hiện cửa sổ trống rồi im lặng (đã gặp thật).
        string? callback = args.FirstOrDefault(OAuth.IsCallbackUrl);

        if (!firstInstance)
        {
            if (callback is not null)
            {
                Directory.CreateDirectory(Store.Dir);
                // Overwrites any earlier pending URL; the directory is created first because
                // WriteAllText does not create it.
                File.WriteAllText(Path.Combine(Store.Dir, "pending_url.txt"), callback);
            }
            // Signalled even without a callback, so a plain second launch still brings up the
            // running instance.
            showEvent.Set();
            return;
        }

        if (!StorePackage.IsPackaged)
        {
            OAuth.RegisterProtocols();
        }

        ApplicationConfiguration.Initialize();
        Features.ScheduleEnabled = true;   // the desktop program enforces break schedules
        Background.KeepResponsive();
        // This must come before any control is created; with CatchException, UI-thread exceptions
        // go to the ThreadException log handler instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Diag.Log("UNHANDLED_UI", e.Exception.GetType().Name + ": " + e.Exception.Message);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Diag.Log("UNHANDLED", (e.ExceptionObject as Exception)?.GetType().Name + ": " + (e.ExceptionObject as Exception)?.Message);
        // SetObserved marks the task exception as handled once it is logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Diag.Log("UNHANDLED_TASK", e.Exception.InnerException?.GetType().Name + ": " + e.Exception.InnerException?.Message); e.SetObserved(); };

        Diag.Log("APP_START", "phiên bản " + Application.ProductVersion + ", chạy nền lúc đăng nhập: " + args.Contains("--background"));
        // Either the --background flag or a launch by the package's startup task counts as
        // autostart.
        bool autostart = args.Contains("--background") || StorePackage.LaunchedByStartupTask();
        if (StorePackage.IsPackaged)
        {
            Diag.Log("STORE_PACKAGE", "đang chạy bản Microsoft Store");
        }
        Application.Run(new TrayContext(autostart, showEvent));
    }
}
