// Stand-in for the Windows service manager (System.ServiceProcess), which Mono does not implement:
// the "Spooler" service is this machine's CUPS scheduler, driven through `service cups`.
using System;using System.Diagnostics;using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus{Stopped=1,StartPending=2,StopPending=3,Running=4,ContinuePending=5,PausePending=6,Paused=7}

    public class TimeoutException:SystemException{public TimeoutException(string message):base(message){}}

    public class ServiceController:IDisposable {
        /// <summary>
        /// The name is ignored, so every controller drives CUPS, unlike System.ServiceProcess,
        /// which controls the named service; Status here is only ever Running or Stopped.
        /// </summary>
        public ServiceController(string name){}

        static int Cups(string command){using(Process p=Process.Start(new ProcessStartInfo("service","cups "+command){UseShellExecute=false,RedirectStandardOutput=true})){p.StandardOutput.ReadToEnd();p.WaitForExit();return p.ExitCode;}}

        public ServiceControllerStatus Status{get{return Cups("status")==0?ServiceControllerStatus.Running:ServiceControllerStatus.Stopped;}}
        public void Stop(){Cups("stop");}
        public void Start(){Cups("start");}

        public void WaitForStatus(ServiceControllerStatus status,TimeSpan timeout){
            DateTime end=DateTime.UtcNow+timeout;
            while(Status!=status){if(DateTime.UtcNow>end)throw new TimeoutException("Time out has expired and the operation has not been completed.");Thread.Sleep(250);}
        }
        public void Dispose(){}
    }
}
