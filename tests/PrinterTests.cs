/*
 * Tests MainForm's printer buttons end to end against this machine's CUPS. Tests that need pending
 * jobs first rebuild the BrireRexTest queue with StoppedQueueWithTwoJobs, and others expect a
 * queue named PDF. Each test drives the form through Ui and checks its list rows and log, then
 * confirms the effect with CUPS commands or with the files that were written.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;using System.Web.Script.Serialization;using System.Windows.Forms;
using Xunit;
using static BrireRex.Tests.Ui;

namespace BrireRex.Tests {
    public class PrinterTests {
        // A CUPS queue that is stopped, so that the two jobs sent to it stay pending.
        static void StoppedQueueWithTwoJobs(){
            // The result of the first removal is ignored because of the semicolon, so a missing
            // queue does not stop the chain. The queue is then created enabled and accepting, and
            // it is disabled before the two lp jobs so that they stay queued. Sh wraps the command
            // in single quotes, so it must not contain one.
            Sh("lpadmin -x BrireRexTest; lpadmin -p BrireRexTest -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd && cupsdisable BrireRexTest && echo one | lp -d BrireRexTest && echo two | lp -d BrireRexTest");
        }

        [Fact]
        public void StartShowsTheFirstState(){
            using(Form form=NewForm()){
                Assert.Equal("BrireRex — Windows Beta",form.Text);
                Assert.Equal(new[]{"Scan printers","Clear queue","Restart spooler","Test print","Save report","Pair / Sync","Disconnect"},((FlowLayoutPanel)Get(form,"buttons")).Controls.Cast<Button>().Select(b=>b.Text));
                Assert.Contains("Beta 0.3.0",Log(form));
                Assert.Equal("Not paired · Reports stay on this computer",((Label)Get(form,"pairLabel")).Text);
            }
        }

        [Fact]
        public void ScanReportsTheQueuesCupsHolds_AndARefusingQueueAsOffline(){
            StoppedQueueWithTwoJobs();
            using(Form form=NewForm()){
                Click(form,"Scan printers");
                ListViewItem row=Row(form,"BrireRexTest");
                // The columns checked are status in 1, pending job count in 2 and device URI in 4.
                Assert.Equal("Stopped (reported)",row.SubItems[1].Text);
                Assert.Equal("2",row.SubItems[2].Text);
                Assert.Equal("cups-pdf:/",row.SubItems[4].Text);
                Assert.Contains("Spooler: Running.",Log(form));

                // A rejecting queue reports printer-is-accepting-jobs as false, which the searcher
                // turns into WorkOffline.
                Sh("cupsreject BrireRexTest");Click(form,"Scan printers");
                Assert.Equal("Offline mode enabled",Row(form,"BrireRexTest").SubItems[1].Text);
            }
        }

        [Fact]
        public void ClearQueuePurgesTheQueue_AndFailsForAPrinterCupsDoesNotKnow(){
            StoppedQueueWithTwoJobs();
            using(Form form=NewForm()){
                Click(form,"Scan printers");
                // The selected row picks the queue, and Yes confirms the purge.
                Row(form,"BrireRexTest").Selected=true;Answer(Choose("Yes"));Click(form,"Clear queue");
                Assert.Equal("0",Row(form,"BrireRexTest").SubItems[2].Text);
                // lpstat -o prints nothing for a queue with no jobs.
                Assert.Equal("",Sh("lpstat -o BrireRexTest"));

                // The queue is deleted from CUPS while its row stays in the list, so the next
                // purge names a printer CUPS no longer has; the OK answer closes the resulting
                // error dialog.
                Sh("lpadmin -x BrireRexTest");
                Row(form,"BrireRexTest").Selected=true;Answer(Choose("Yes"),Choose("OK"));Click(form,"Clear queue");
                Assert.Contains("Error: Invalid printer name",Log(form));
            }
        }

        [Fact]
        public void RestartSpoolerRestartsTheScheduler(){
            // Main is non-public and static, so it is found by reflection and called with the
            // spooler-restart argument; the test expects its exit code to be 0.
            MethodInfo main=Type.GetType("BrireRex.Program, BrireRex").GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static);
            Assert.Equal(0,main.Invoke(null,new object[]{new[]{"--restart-spooler"}}));
            Assert.Equal("scheduler is running\n",Sh("lpstat -r"));
        }

        [Fact]
        public void TestPrintSendsAPageToTheQueue(){
            // New output is detected by counting files in $HOME/PDF, where the PDF queue is
            // expected to write.
            string pdfs=Path.Combine(Environment.GetEnvironmentVariable("HOME"),"PDF");Directory.CreateDirectory(pdfs);int before=Directory.GetFiles(pdfs).Length;
            using(Form form=NewForm()){
                Click(form,"Scan printers");
                // Yes confirms the test print, and Cancel dismisses the dialog that opens after
                // it.
                Row(form,"PDF").Selected=true;Answer(Choose("Yes"),Choose("Cancel"));Click(form,"Test print");
                Assert.Contains("Test page for PDF: submitted, not verified.",Log(form));
            }
            // Polls at most 60 times, 500 ms apart, which gives about 30 seconds for the page to
            // appear.
            for(int i=0;i<60&&Directory.GetFiles(pdfs).Length==before;i++)System.Threading.Thread.Sleep(500);
            Assert.Equal(before+1,Directory.GetFiles(pdfs).Length);
        }

        [Fact]
        public void SaveReportWritesTheSnapshot(){
            string path=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".json");
            using(Form form=NewForm()){
                Click(form,"Scan printers");
                // The save dialog's file-name box is found by its preset name and replaced with a
                // unique temporary path.
                Answer(f=>{All(f).OfType<ComboBox>().First(c=>c.Text=="alvetix-report.json").Text=path;Press(f,"Save");});Click(form,"Save report");
                Assert.Contains("Report saved locally.",Log(form));
            }
            // JavaScriptSerializer gives JSON objects as dictionaries and arrays as ArrayList,
            // which explains the casts below.
            var report=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
            Assert.Equal("Inventory scan",report["action"]);
            Assert.Contains(((System.Collections.ArrayList)report["printers"]).Cast<Dictionary<string,object>>(),p=>(string)p["name"]=="PDF");
        }
    }
}
