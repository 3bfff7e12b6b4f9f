/*
 * A Windows Forms tool that inventories local printers through WMI and the Print Spooler service,
 * and runs a few repair actions: purging a queue, restarting the spooler, and printing a test
 * page. Each action goes through Work, which runs it on a BackgroundWorker, re-collects a Snapshot
 * and redraws the list, so the table and log always reflect the last completed action. Snapshots
 * can be saved as JSON or, after pairing with an HTTPS server, uploaded manually once the user has
 * reviewed the exact payload. Pairing credentials are stored per Windows user with DPAPI. The same
 * executable re-launches itself elevated with a command-line flag to restart the spooler.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Diagnostics;using System.Drawing;using System.Drawing.Printing;using System.IO;using System.Management;using System.Net;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.ServiceProcess;using System.Text;using System.Web.Script.Serialization;using System.Windows.Forms;

namespace BrireRex {
    static class Program {
        /// <summary>
        /// Returns the process exit code; RestartSpooler reads it from the elevated child, where 0
        /// means the spooler came back to Running and 1 means any failure.
        /// </summary>
        static int Main(string[] args){
            // Elevated child path: stop only if running, then wait up to 20 seconds for each
            // state; a WaitForStatus timeout throws and lands in the catch, giving exit code 1.
            if(args.Length>0 && args[0]=="--restart-spooler"){
                try{using(ServiceController s=new ServiceController("Spooler")){if(s.Status==ServiceControllerStatus.Running)s.Stop();s.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(20));s.Start();s.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));}return 0;}catch{return 1;}
            }
            Application.EnableVisualStyles();Application.Run(new MainForm());return 0;
        }
    }

    /// <summary>
    /// Main window; all state lives in its fields, and only one background operation may run at a
    /// time, guarded by busy.
    /// </summary>
    class MainForm:Form {
        JavaScriptSerializer json=new JavaScriptSerializer();
        /// <summary>
        /// Per-user application data folder that holds pairing.bin; created in the constructor
        /// before the pairing is loaded.
        /// </summary>
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrireRex");
        ListView list=new ListView();TextBox log=new TextBox();Label status=new Label();Label pairLabel=new Label();FlowLayoutPanel buttons=new FlowLayoutPanel();
        /// <summary>
        /// snapshot is the last collected result and stays null until the first scan; config is
        /// null while unpaired; busy is true only between Work starting and its completion handler.
        /// </summary>
        Snapshot snapshot;PairConfig config;bool busy;

        public MainForm(){
            Text="BrireRex — Windows Beta";MinimumSize=new Size(920,660);Size=new Size(1060,740);StartPosition=FormStartPosition.CenterScreen;
            Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(245,247,243);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(24)};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,78));root.RowStyles.Add(new RowStyle(SizeType.Absolute,74));root.RowStyles.Add(new RowStyle(SizeType.Percent,65));root.RowStyles.Add(new RowStyle(SizeType.Absolute,40));root.RowStyles.Add(new RowStyle(SizeType.Percent,35));root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            Controls.Add(root);
            var title=new Label{Text="brirerex\nPrinter checks. Clear next steps.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Color.FromArgb(25,63,53)};root.Controls.Add(title,0,0);
            buttons.Dock=DockStyle.Fill;buttons.AutoScroll=true;root.Controls.Add(buttons,0,1);
            Button("Scan printers",()=>Scan("Inventory scan"));Button("Clear queue",ClearQueue);Button("Restart spooler",RestartSpooler);
            Button("Test print",TestPrint);Button("Save report",SaveReport);Button("Pair / Sync",PairOrSync);Button("Disconnect",Disconnect);
            list.Dock=DockStyle.Fill;list.View=View.Details;list.FullRowSelect=true;list.MultiSelect=false;list.GridLines=true;
            list.Columns.Add("Printer",250);list.Columns.Add("Windows status",170);list.Columns.Add("Queue",70);list.Columns.Add("Driver",230);list.Columns.Add("Port",160);root.Controls.Add(list,0,2);
            status.Dock=DockStyle.Fill;status.Text="Choose Scan printers. No data is uploaded automatically.";status.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(status,0,3);
            log.Dock=DockStyle.Fill;log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Vertical;log.BackColor=Color.White;root.Controls.Add(log,0,4);
            pairLabel.Dock=DockStyle.Fill;pairLabel.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(pairLabel,0,5);
            // The folder must exist before LoadPairing or SavePairing touch ConfigPath, and the
            // label is set only after the load decides whether config is null.
            Directory.CreateDirectory(folder);LoadPairing();UpdatePairLabel();
            WriteLog("Beta 0.3.0: Windows 8/8.1/10/11 x86/x64 compatibility target; physical-device validation pending.\r\nWindows-reported status is not proof that a physical printer is reachable. Document contents and job titles are not collected.");
            // Blocks closing while a worker is running, so completion handlers never touch a
            // disposed form.
            FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show("Please wait for the current operation to finish.");}};
        }

        /// <summary>
        /// Click handlers check busy as well as Work, so a click that slips past the disabled panel
        /// is still ignored.
        /// </summary>
        void Button(string text,Action action){var b=new Button{Text=text,AutoSize=true,Height=34,FlatStyle=FlatStyle.Flat,BackColor=Color.White,Margin=new Padding(0,0,8,0)};b.Click+=delegate{if(!busy)action();};buttons.Controls.Add(b);}
        void WriteLog(string text){log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);}

        /// <summary>
        /// Runs task off the UI thread and then done with its result; a second call while busy
        /// returns silently, so callers must not rely on their task having run.
        /// </summary>
        void Work(string message,Func<object> task,Action<object> done){
            if(busy)return;busy=true;buttons.Enabled=false;status.Text=message;
            BackgroundWorker worker=new BackgroundWorker();
            // An exception thrown by task is captured by BackgroundWorker into e.Error instead of
            // crashing the process.
            worker.DoWork+=delegate(object s,DoWorkEventArgs e){e.Result=task();};
            worker.RunWorkerCompleted+=delegate(object s,RunWorkerCompletedEventArgs e){
                // busy is cleared before done runs, which lets a completion handler start another
                // Work, as TestPrint does through Scan.
                busy=false;buttons.Enabled=true;status.Text="Ready. No background monitoring or automatic uploads.";
                if(e.Error!=null){WriteLog("Error: "+e.Error.Message);MessageBox.Show(e.Error.Message,"BrireRex",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
                else{try{done(e.Result);}catch(Exception ex){WriteLog("Error: "+ex.Message);MessageBox.Show(ex.Message,"BrireRex");}}
                worker.Dispose();
            };worker.RunWorkerAsync();
        }

        /// <summary>
        /// Null WMI properties become the literal "Unknown", so later comparisons such as the
        /// status code checks fall through to their default.
        /// </summary>
        static string Prop(ManagementBaseObject p,string k){return p[k]==null?"Unknown":Convert.ToString(p[k]);}

        /// <summary>
        /// Builds a Snapshot without throwing: each source failure is added to errors and the rest
        /// is still collected, so a partial result is normal.
        /// </summary>
        Snapshot Collect(string action){
            Snapshot s=new Snapshot{os=Environment.OSVersion.VersionString+(Environment.Is64BitOperatingSystem?" (64-bit)":" (32-bit)"),collectedAt=DateTime.UtcNow.ToString("o"),action=action};
            // Stores the service status enum name, for example "Running" or "Stopped".
            try{using(ServiceController sc=new ServiceController("Spooler"))s.spooler=sc.Status.ToString();}catch(Exception e){s.spooler="Unknown";s.errors.Add("Spooler: "+e.Message);}
            Dictionary<string,int> jobs=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);bool jobsOk=true;
            EnumerationOptions options=new EnumerationOptions{ReturnImmediately=false,Timeout=TimeSpan.FromSeconds(15)};
            // Win32_PrintJob names have the form "printer, jobId", so the text before the last
            // comma is the printer; "Office, Floor 2, 17" counts one job for "Office, Floor 2".
            // Names without a comma, or with it at position 0, are skipped.
            try{using(ManagementObjectSearcher q=new ManagementObjectSearcher(@"root\cimv2","SELECT Name FROM Win32_PrintJob",options))using(ManagementObjectCollection all=q.Get())foreach(ManagementObject j in all)using(j){string n=Prop(j,"Name");int i=n.LastIndexOf(',');if(i>0){string printer=n.Substring(0,i);if(!jobs.ContainsKey(printer))jobs[printer]=0;jobs[printer]++;}}}catch(Exception e){jobsOk=false;s.errors.Add("Queue count unavailable: "+e.Message);}
            // Only status codes 3 to 7 get labels, and WorkOffline overrides them. Job count is 0
            // for printers with no matching jobs, but null for every printer when the job query
            // failed, which the table shows as "Unknown".
            try{using(ManagementObjectSearcher q=new ManagementObjectSearcher(@"root\cimv2","SELECT Name,DriverName,PortName,PrinterStatus,WorkOffline FROM Win32_Printer",options))using(ManagementObjectCollection all=q.Get())foreach(ManagementObject p in all)using(p){string n=Prop(p,"Name");string code=Prop(p,"PrinterStatus");string label=code=="3"?"Idle (reported)":code=="4"?"Printing (reported)":code=="5"?"Warmup (reported)":code=="6"?"Stopped (reported)":code=="7"?"Offline (reported)":"Unknown";if(p["WorkOffline"] is bool && (bool)p["WorkOffline"])label="Offline mode enabled";s.printers.Add(new PrinterRecord{name=n,driver=Prop(p,"DriverName"),port=Prop(p,"PortName"),status=label,jobs=jobsOk?(int?)(jobs.ContainsKey(n)?jobs[n]:0):null});}}catch(Exception e){s.errors.Add("Printer inventory unavailable: "+e.Message);}
            return s;
        }

        /// <summary>
        /// The action text is stored in the snapshot and becomes the first log line that
        /// RenderSnapshot writes.
        /// </summary>
        void Scan(string action){Work("Reading Windows printer information…",()=>Collect(action),delegate(object o){snapshot=(Snapshot)o;RenderSnapshot();});}

        void RenderSnapshot(){
            // Each row keeps its PrinterRecord in Tag so Selected can return the record rather
            // than re-parsing cell text.
            list.Items.Clear();foreach(PrinterRecord p in snapshot.printers){var item=new ListViewItem(new string[]{p.name,p.status,p.jobs.HasValue?p.jobs.Value.ToString():"Unknown",p.driver,p.port});item.Tag=p;list.Items.Add(item);}
            WriteLog(snapshot.action+". Spooler: "+snapshot.spooler+". Printers: "+snapshot.printers.Count+".");foreach(string e in snapshot.errors)WriteLog(e);
        }

        /// <summary>
        /// Returns null after warning the user when nothing is selected; every caller must stop on
        /// null.
        /// </summary>
        PrinterRecord Selected(){if(list.SelectedItems.Count==0){MessageBox.Show("Select a printer first.","BrireRex");return null;}return (PrinterRecord)list.SelectedItems[0].Tag;}

        /// <summary>
        /// Mirrors the winspool PRINTER_DEFAULTS layout field by field; zero pointers keep the
        /// printer's default data type and device mode.
        /// </summary>
        struct PrinterDefaults{public IntPtr dataType;public IntPtr devMode;public uint desiredAccess;}
        [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool OpenPrinter(string name,out IntPtr handle,ref PrinterDefaults defaults);
        [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool SetPrinter(IntPtr handle,uint level,IntPtr printer,uint command);
        [DllImport("winspool.drv",SetLastError=true)]
        static extern bool ClosePrinter(IntPtr handle);

        void ClearQueue(){
            PrinterRecord p=Selected();if(p==null)return;
            if(MessageBox.Show("Cancel ALL pending jobs in '"+p.name+"'?\r\n\r\nThis may include other users' jobs on a shared queue. Cancelled jobs cannot be restored; documents must be sent again. Only continue if authorized to manage this queue.","Confirm queue cancellation",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            Work("Requesting queue cancellation…",()=>{
                // Access value 4 is the administer right that the control call needs; on failure
                // the Win32 error code becomes the exception message.
                IntPtr h;PrinterDefaults d=new PrinterDefaults{desiredAccess=4};if(!OpenPrinter(p.name,out h,ref d))throw new Win32Exception(Marshal.GetLastWin32Error());
                // Level 0 with a null info buffer makes SetPrinter perform only the control
                // command, here the queue purge; the handle is closed in finally even when the
                // call fails.
                try{if(!SetPrinter(h,0,IntPtr.Zero,3))throw new Win32Exception(Marshal.GetLastWin32Error());}finally{ClosePrinter(h);}
                // Re-scans so the table shows the queue counts left after the purge.
                return Collect("Queue purge requested locally for "+p.name+"; verify remaining jobs and resend documents");
            },delegate(object o){snapshot=(Snapshot)o;RenderSnapshot();});
        }

        /// <summary>
        /// Runs only after explicit confirmation, with No as the default button.
        /// </summary>
        void RestartSpooler(){
            if(MessageBox.Show("Restart the Windows Print Spooler?\r\n\r\nThis affects ALL printers on this computer and may interrupt active printing. Administrator approval will be requested. No spool files will be deleted.","Confirm service restart",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            Work("Waiting for administrator approval and spooler restart…",()=>{
                // UseShellExecute is required for the runas verb, which raises the UAC prompt;
                // declining it makes Process.Start throw, and Work reports that as an error.
                ProcessStartInfo info=new ProcessStartInfo(Application.ExecutablePath,"--restart-spooler"){UseShellExecute=true,Verb="runas"};
                // Blocks the worker thread, not the UI, until the elevated child from Main exits,
                // and treats any nonzero code as failure.
                using(Process p=Process.Start(info)){p.WaitForExit();if(p.ExitCode!=0)throw new Exception("Spooler restart failed. Check the Windows service status before retrying.");}
                return Collect("Spooler restarted after local administrator consent; physical printing unverified");
            },delegate(object o){snapshot=(Snapshot)o;RenderSnapshot();});
        }

        /// <summary>
        /// Sends one page, then records the user's own observation in the next scan's action text,
        /// because a submitted job alone does not show that paper came out.
        /// </summary>
        void TestPrint(){
            PrinterRecord p=Selected();if(p==null)return;
            if(MessageBox.Show("Send one BrireRex test page to '"+p.name+"'? This uses paper and ink/toner.","Confirm test page",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            Work("Submitting a test page…",delegate(){
                // StandardPrintController prints without the progress dialog, which matters on a
                // worker thread; IsValid rejects names Windows no longer recognizes before any job
                // is created.
                using(PrintDocument doc=new PrintDocument()){doc.PrinterSettings.PrinterName=p.name;doc.DocumentName="BrireRex test page";doc.PrintController=new StandardPrintController();if(!doc.PrinterSettings.IsValid)throw new Exception("Windows reports that this printer is not valid.");
                // Coordinates use the default print units of hundredths of an inch, so text starts
                // about half an inch from the margin; HasMorePages false ends the job after this
                // page.
                doc.PrintPage+=delegate(object sender,PrintPageEventArgs e){using(Font h=new Font("Arial",22,FontStyle.Bold)){using(Font t=new Font("Arial",12)){e.Graphics.DrawString("BrireRex",h,Brushes.Black,50,60);e.Graphics.DrawString("Printer test page\n\n"+DateTime.Now.ToString("f")+"\n\nIf this page printed correctly, confirm in the app.\nA submitted job alone does not prove a successful print.",t,Brushes.Black,new RectangleF(50,120,650,350));e.Graphics.DrawLine(Pens.Black,50,440,650,440);}}e.HasMorePages=false;};
                doc.Print();}return true;},
                delegate(object o){DialogResult r=MessageBox.Show("Did the physical test page print correctly?\r\nYes = observed success; No = observed problem; Cancel = not verified yet.","Verify test print",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);Scan("Test page for "+p.name+": "+(r==DialogResult.Yes?"user confirmed printed correctly":r==DialogResult.No?"user reported print failure":"submitted, not verified"));});
        }

        /// <summary>
        /// Writes the last snapshot as JSON in UTF-8; the report contains only the fields of
        /// Snapshot and PrinterRecord.
        /// </summary>
        void SaveReport(){if(snapshot==null){MessageBox.Show("Scan printers first.");return;}using(SaveFileDialog d=new SaveFileDialog{Filter="JSON report|*.json",FileName="alvetix-report.json"})if(d.ShowDialog()==DialogResult.OK)try{File.WriteAllText(d.FileName,json.Serialize(snapshot),Encoding.UTF8);WriteLog("Report saved locally.");}catch(Exception e){MessageBox.Show(e.Message);}}

        string ConfigPath{get{return Path.Combine(folder,"pairing.bin");}}
        /// <summary>
        /// DPAPI with CurrentUser scope can decrypt only under the Windows account that saved the
        /// file; any failure, including bad JSON, leaves the app unpaired and logs a hint.
        /// </summary>
        void LoadPairing(){if(!File.Exists(ConfigPath))return;try{byte[] bytes=ProtectedData.Unprotect(File.ReadAllBytes(ConfigPath),null,DataProtectionScope.CurrentUser);config=json.Deserialize<PairConfig>(Encoding.UTF8.GetString(bytes));}catch{config=null;WriteLog("Stored pairing could not be opened. Pair again using the original Windows user account.");}}
        /// <summary>
        /// Serializes the whole PairConfig, token included, then encrypts it before writing, so the
        /// token is never stored in plain text.
        /// </summary>
        void SavePairing(){byte[] plain=Encoding.UTF8.GetBytes(json.Serialize(config));File.WriteAllBytes(ConfigPath,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser));}
        void UpdatePairLabel(){pairLabel.Text=config==null?"Not paired · Reports stay on this computer":"Paired to "+config.server+" · Sync is manual";}

        /// <summary>
        /// Posts data as JSON to server plus route and returns the parsed JSON object; every
        /// failure is turned into an Exception with a user-facing message.
        /// </summary>
        Dictionary<string,object> Request(string server,string route,object data,string bearer){
            Uri baseUri;if(!Uri.TryCreate(server,UriKind.Absolute,out baseUri)||baseUri.Scheme!="https"||!string.IsNullOrEmpty(baseUri.UserInfo)||baseUri.AbsolutePath!="/"||!string.IsNullOrEmpty(baseUri.Query)||!string.IsNullOrEmpty(baseUri.Fragment))throw new Exception("Enter an HTTPS server origin only, such as https://care.example.com (no path, credentials or query).");
            // .NET 4 does not enable TLS 1.2 by default on Windows 8/8.1.
            // Set it explicitly without bypassing certificate validation.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // Because route starts with "/", it replaces the base path; redirects are not followed
            // so the bearer token is sent only to the entered origin.
            HttpWebRequest req=(HttpWebRequest)WebRequest.Create(new Uri(baseUri,route));req.Method="POST";req.ContentType="application/json";req.Timeout=20000;req.ReadWriteTimeout=20000;req.AllowAutoRedirect=false;
            if(!string.IsNullOrEmpty(bearer))req.Headers[HttpRequestHeader.Authorization]="Bearer "+bearer;
            byte[] body=Encoding.UTF8.GetBytes(json.Serialize(data));req.ContentLength=body.Length;using(Stream s=req.GetRequestStream())s.Write(body,0,body.Length);
            // With auto-redirect off, a 3xx reply is reported as an error rather than being parsed
            // as a result.
            try{using(HttpWebResponse r=(HttpWebResponse)req.GetResponse()){if((int)r.StatusCode>=300)throw new Exception("Unexpected redirect. Use the direct HTTPS API origin.");using(StreamReader sr=new StreamReader(r.GetResponseStream()))return json.Deserialize<Dictionary<string,object>>(sr.ReadToEnd());}}
            catch(WebException web){HttpWebResponse res=web.Response as HttpWebResponse;
                // Only ArgumentException from invalid JSON is caught, so the exception carrying
                // the server's "error" text escapes to the caller; otherwise the HTTP status code
                // is reported.
                if(res!=null)using(res)using(StreamReader sr=new StreamReader(res.GetResponseStream())){string text=sr.ReadToEnd();try{var parsed=json.Deserialize<Dictionary<string,object>>(text);if(parsed!=null&&parsed.ContainsKey("error"))throw new Exception(Convert.ToString(parsed["error"]));}catch(ArgumentException){}throw new Exception("Server rejected the request (HTTP "+(int)res.StatusCode+").");}
                // Reached when no HTTP response exists, such as DNS, TLS or timeout failures.
                throw new Exception("Connection failed: "+web.Message+" Check HTTPS, Windows updates and the server address. Certificate validation is never bypassed.");}
        }

        void PairOrSync(){
            if(config==null){using(PairDialog d=new PairDialog()){if(d.ShowDialog(this)!=DialogResult.OK)return;string server=d.Server.Trim().TrimEnd('/');string code=d.Code.Trim();string name=d.DeviceName.Trim();
                    // config is created and saved only after the server returns both deviceId and
                    // token; a missing key throws inside done and leaves the app unpaired.
                    Work("Pairing this computer…",delegate(){return Request(server,"/api/agent/pair",new{claimCode=code,deviceName=name},null);},delegate(object o){Dictionary<string,object> r=(Dictionary<string,object>)o;config=new PairConfig{server=server,deviceId=Convert.ToString(r["deviceId"]),token=Convert.ToString(r["token"])};SavePairing();UpdatePairLabel();WriteLog("Paired. Scan printers and choose Pair / Sync to send a report.");});}return;}
            // A paired app uploads only an existing snapshot; it never collects data implicitly.
            if(snapshot==null){MessageBox.Show("Scan printers before syncing.");return;}
            string payload=json.Serialize(snapshot);
            // Shows the exact serialized JSON and uploads only when the user presses Upload
            // report; closing or Cancel returns without sending.
            using(Form confirm=new Form(){Text="Review data before upload",Size=new Size(760,570),StartPosition=FormStartPosition.CenterParent}){
                TextBox preview=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Text=payload};
                FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft};
                Button upload=new Button{Text="Upload report",DialogResult=DialogResult.OK,AutoSize=true};Button cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel};
                bottom.Controls.Add(upload);bottom.Controls.Add(cancel);confirm.Controls.Add(preview);confirm.Controls.Add(bottom);confirm.CancelButton=cancel;if(confirm.ShowDialog(this)!=DialogResult.OK)return;}
            // Authenticates with the stored token; the reply content is not used.
            Work("Uploading the reviewed report…",delegate(){return Request(config.server,"/api/agent/snapshot",snapshot,config.token);},delegate(object o){WriteLog("Report synced. Refresh the web panel to view it.");});
        }

        /// <summary>
        /// Yes revokes on the server first, No only forgets locally, and Cancel, the default, keeps
        /// everything.
        /// </summary>
        void Disconnect(){if(config==null){MessageBox.Show("This app is not paired.");return;}
            DialogResult choice=MessageBox.Show("Yes: revoke the token on the server and remove local pairing.\r\nNo: forget local pairing only (use this if already revoked or the server is unreachable). Revoke it in your panel separately to invalidate its token.\r\nCancel: keep pairing.\r\nExisting reports remain in your panel.","Disconnect device",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);if(choice==DialogResult.Cancel)return;
            // Local-only removal deletes the encrypted file and clears config without contacting
            // the server.
            if(choice==DialogResult.No){if(File.Exists(ConfigPath))File.Delete(ConfigPath);config=null;UpdatePairLabel();WriteLog("Local pairing removed. Server token may still be active; revoke it in the panel.");return;}
            // Local pairing is removed only after the server accepts the revoke, so a failed
            // request leaves the app still paired and able to retry.
            Work("Revoking device access…",delegate(){return Request(config.server,"/api/agent/unpair",new Dictionary<string,string>(),config.token);},delegate(object o){config=null;if(File.Exists(ConfigPath))File.Delete(ConfigPath);UpdatePairLabel();WriteLog("Device disconnected.");});
        }
    }

    /// <summary>
    /// Public fields are what JavaScriptSerializer writes, so renaming one changes the key names in
    /// saved reports and uploads.
    /// </summary>
    class Snapshot{public string os,collectedAt,action,spooler;public List<PrinterRecord> printers=new List<PrinterRecord>();public List<string> errors=new List<string>();}
    /// <summary>
    /// jobs is null when the job count could not be read, and 0 when it was read and no jobs were
    /// found.
    /// </summary>
    class PrinterRecord{public string name,driver,port,status;public int? jobs;}
    /// <summary>
    /// Persisted only through SavePairing as DPAPI-encrypted JSON.
    /// </summary>
    class PairConfig{public string server,deviceId,token;}
}
