/*
 * Runs as a Windows service that periodically launches a configured executable with the "/auto"
 * argument and waits for it to exit. OnStart reads the interval, executable path and hour window
 * from app settings, then starts the timer. Each Elapsed callback checks the hour window, stops
 * the timer while the child process runs and restarts it afterwards, so runs never overlap.
 * WriteLog appends timestamped lines to a size-capped file under AppData and is used on start,
 * stop and each run.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Timers;


namespace PohodaConnectorService
{
    public class PohodaConnectorService : ServiceBase
    {
        int processId;
        string filename;
        int interval;
        int from_hour;
        int to_hour;

        private Timer timer1;

        private IContainer components = null;

        public PohodaConnectorService()
        {
            InitializeComponent();

            timer1 = new Timer();
            this.timer1.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
        }

        protected override void OnStart(string[] args)
        {
            WriteLog("Spúšťam sa");

            interval = Convert.ToInt32(ConfigurationManager.AppSettings["Interval"]);
            filename = ConfigurationManager.AppSettings["Filename"];
            from_hour = Convert.ToInt32(ConfigurationManager.AppSettings["FromHour"]);
            to_hour = Convert.ToInt32(ConfigurationManager.AppSettings["ToHour"]);

            string configuration = "Interval: " + interval + " Filename: " + filename + " From Hour:" + from_hour + " To Hour: " + to_hour;
            WriteLog(configuration);

            // Interval is in minutes, so 5 becomes 300000 ms; a missing or zero setting converts
            // to 0, which the Timer rejects with an exception.
            timer1.Interval = interval * 1000 * 60;
            timer1.Enabled = true;
            timer1.Start();

            // An empty path stops the service right after the timer was started.
            if (filename == "")
            {
                this.Stop();
            }

        }

        protected override void OnStop()
        {
            WriteLog("Vypínam sa");
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        { 

            // The window applies only when ToHour is positive; with 8 and 17 a run happens from
            // 8:00 through 16:59.
            if (to_hour > 0)
            {
                if ((from_hour > DateTime.Now.Hour) || (to_hour <= DateTime.Now.Hour))
                {
                    return;
                }
            }

            WriteLog("Spúšťam aktualizáciu");
            Process p = new Process();
            p.StartInfo.FileName = filename;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Stopping before the blocking wait keeps Elapsed from firing again mid-run; the
            // finally block restarts it even if Start throws, so the next run comes one interval
            // after the child exits.
            timer1.Stop();
            p.StartInfo.Arguments = "/auto";

            try
            {
                p.Start();
                processId = p.Id;
                p.WaitForExit();
                p.Dispose();
            }
            finally
            {
                timer1.Start();
            }
        }

        public void WriteLog(string message)
        {
            DateTime time = DateTime.Now;

            // Any logging failure is swallowed so it cannot break start, stop or a run.
            try
            {
                string exeName = AppDomain.CurrentDomain.FriendlyName;
                string filePath = Environment.ExpandEnvironmentVariables(@"%AppData%\PohodaConnector\" + exeName + ".log");
                string dirPath = Environment.ExpandEnvironmentVariables(@"%AppData%\PohodaConnector");
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                long maxsize = 10 * 1024 * 1024;

                // Once the file passes 20 MB, only its last 10 MB are kept before appending.
                if (File.Exists(filePath) && (new FileInfo(filePath).Length > maxsize * 2))
                {
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        if (sr.BaseStream.Length > maxsize)
                        {
                            sr.BaseStream.Seek(-maxsize, SeekOrigin.End);
                        }
                        string source = sr.ReadToEnd();
                        sr.Close();
                        sr.Dispose();
                        File.WriteAllText(filePath, source);
                    }
                }
                File.AppendAllText(filePath, time.ToString("dd.MM HH:mm:ss") + " " + message + "\r\n");
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "PohodaConnectorService";
        }

    }
}
