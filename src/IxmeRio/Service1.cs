/*
 * Runs as a Windows service: OnStart calls InIt, which sets up file logging first so later steps
 * can log, then pushes settings into CheckSetting, the scheduled tasks and the PDF converters
 * before they are used. It then builds one queue and passes delegates over the queue, scheduled
 * tasks, backup and code manager to a listener on the configured IP and port.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Community;


namespace IxmeRio
{
    public partial class Service1 : ServiceBase
    {
        FileLog mFileLog;
        SuperDog.MyDog dog;
        public Service1()
        {
            InitializeComponent();
        }

        public void InIt()
        {
            mFileLog = new FileLog(AppDomain.CurrentDomain.BaseDirectory + "Log", "Service.log",1024*1024*1);
            // Log.Write must be assigned before any Log.Write call, including the next line and
            // OnStop.
            Log.Write = new WriteLineLog(mFileLog.WriteLineLog);
            Log.Write("服务启动");
            if (MCode.CT.IsEnableCT())
                MCode.CT.Start();
            CheckSetting.EX = Properties.Settings.Default.Excel;
            CheckSetting.OO = Properties.Settings.Default.OO;
            CheckSetting.PP = Properties.Settings.Default.PowerPoint;
            CheckSetting.VS = Properties.Settings.Default.Visio;
            CheckSetting.WD = Properties.Settings.Default.Word;
            CheckSetting.Check(Properties.Settings.Default.Options);
            // Both values are set before ScheduledTasks.InIt runs.
            Timing.ScheduledTasks.ConnString = Properties.Settings.Default.DBString;
            Timing.ScheduledTasks.DBDataTimeOut = Properties.Settings.Default.DBDataTimeOut;
            Timing.ScheduledTasks.InIt();
            // The setting is multiplied by 1000, so the default 300 becomes 300000.
            PDFHandle.OO2PDF.TimeOut = Properties.Settings.Default.TimeOutForPDF* 1000;
            PDFHandle.O2PDF.TimeOut = Properties.Settings.Default.TimeOutForPDF * 1000; 
            Queue que = new Queue(Properties.Settings.Default.TimeOutForPIC*1000,Properties.Settings.Default.Resolution);
            WebAutoBack.BackUp.BackUpInIt();
            // The two WebBackUp delegates are positional: Update first, then Delete.
            new Interface.Listener(new QueueIn(que.Push), new GetQueueSituation(que.View), new GetQueueSituationByName(que.View), new Cancel(que.Remove), new AddTimer(Timing.ScheduledTasks.AddToDB), new DeleteTimer(Timing.ScheduledTasks.DeleteToDB), new ViewTimer(Timing.ScheduledTasks.GetXml),new GetMCode(MCode.MCodeManager.GetCode),new WebBackUp(WebAutoBack.BackUp.Update),new WebBackUp(WebAutoBack.BackUp.Delete),new ViewWebBackUp(WebAutoBack.BackUp.View),new Verify(MCode.MCodeManager.Verify), Properties.Settings.Default.IP, Properties.Settings.Default.Port);
        }

        protected override void OnStart(string[] args)
        {
            InIt();
        }

        protected override void OnStop()
        {
            Log.Write("服务关闭");
        }
    }
}
