// Stand-in for WMI (System.Management), which Mono does not implement: it answers the two WQL
// queries MainForm.Collect sends, Win32_Printer and Win32_PrintJob, from this machine's CUPS.
using System;using System.Collections.Generic;using System.Runtime.InteropServices;
#pragma warning disable 649 // the structs are filled by libcups

namespace System.Management {
    /// <summary>
    /// A property that was never set gives null in this stub, unlike System.Management, which
    /// throws a ManagementException for a property name that is not found.
    /// </summary>
    public class EnumerationOptions{public bool ReturnImmediately;public TimeSpan Timeout;}

    public class ManagementBaseObject:IDisposable {
        internal Dictionary<string,object> properties=new Dictionary<string,object>();
        public object this[string name]{get{object v;return properties.TryGetValue(name,out v)?v:null;}}
        public void Dispose(){}
    }
    public class ManagementObject:ManagementBaseObject{}

    public class ManagementObjectCollection:List<ManagementObject>,IDisposable{public void Dispose(){}}

    public class ManagementObjectSearcher:IDisposable {
        struct Dest{public IntPtr name,instance;public int isDefault,numOptions;public IntPtr options;}
        struct Job{public int id;public IntPtr dest,title,user,format;public int state,size,priority;public IntPtr completed,created,processed;}
        [DllImport("libcups.so.2")] static extern int cupsGetDests(out IntPtr dests);
        [DllImport("libcups.so.2")] static extern void cupsFreeDests(int count,IntPtr dests);
        [DllImport("libcups.so.2")] static extern IntPtr cupsGetOption(string name,int count,IntPtr options);
        [DllImport("libcups.so.2")] static extern int cupsGetJobs(out IntPtr jobs,string name,int myJobs,int whichJobs);
        [DllImport("libcups.so.2")] static extern void cupsFreeJobs(int count,IntPtr jobs);

        string query;
        /// <summary>
        /// The scope and options are ignored and the query is never parsed: Get picks the job list
        /// for any query ending in Win32_PrintJob and the printer list for every other query, while
        /// System.Management sends the WQL to the WMI service.
        /// </summary>
        public ManagementObjectSearcher(string scope,string query,EnumerationOptions options){this.query=query;}

        public ManagementObjectCollection Get(){return query.EndsWith("Win32_PrintJob")?Jobs():Printers();}

        static ManagementObjectCollection Printers(){
            ManagementObjectCollection all=new ManagementObjectCollection();IntPtr dests;int n=cupsGetDests(out dests);
            for(int i=0;i<n;i++){Dest d=(Dest)Marshal.PtrToStructure(dests+i*Marshal.SizeOf(typeof(Dest)),typeof(Dest));
                Func<string,string> option=k=>Marshal.PtrToStringAnsi(cupsGetOption(k,d.numOptions,d.options));string state=option("printer-state");
                ManagementObject p=new ManagementObject();p.properties["Name"]=Marshal.PtrToStringAnsi(d.name);p.properties["DriverName"]=option("printer-make-and-model");p.properties["PortName"]=option("device-uri");
                p.properties["PrinterStatus"]=state=="5"?6:Convert.ToInt32(state);p.properties["WorkOffline"]=option("printer-is-accepting-jobs")=="false";all.Add(p);}
            cupsFreeDests(n,dests);return all;
        }

        static ManagementObjectCollection Jobs(){
            ManagementObjectCollection all=new ManagementObjectCollection();IntPtr jobs;int n=cupsGetJobs(out jobs,null,0,0);
            for(int i=0;i<n;i++){Job j=(Job)Marshal.PtrToStructure(jobs+i*Marshal.SizeOf(typeof(Job)),typeof(Job));
                ManagementObject o=new ManagementObject();o.properties["Name"]=Marshal.PtrToStringAnsi(j.dest)+", "+j.id;all.Add(o);}
            cupsFreeJobs(n,jobs);return all;
        }
        public void Dispose(){}
    }
}
