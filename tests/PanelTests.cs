/*
 * Tests pairing, syncing and disconnecting MainForm against a local web panel process that every
 * test in the class shares as an xUnit class fixture. Each test opens a form through Ui, queues
 * its dialog answers with Answer before the Click that opens those dialogs, and then checks the
 * log text and the pairing label, both read by reflection. Pairing codes come from the panel's
 * page, and each sync the panel accepts lands as a file in the panel's Uploads folder.
 */
using System;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Net.Sockets;using System.Windows.Forms;
using Xunit;
using static BrireRex.Tests.Ui;

namespace BrireRex.Tests {
    // The web panel stand-in, stubs/panel.py, started once for these tests on a free port.
    public sealed class Panel:IDisposable {
        public readonly string Url,Uploads=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString());
        readonly Process process;
        public Panel(){
            // Binding to port 0 lets the system pick an unused port; the listener is stopped right
            // away so that the panel process can bind that port.
            TcpListener free=new TcpListener(IPAddress.Loopback,0);free.Start();int port=((IPEndPoint)free.LocalEndpoint).Port;free.Stop();
            // The script path is resolved relative to the folder the test binaries run from.
            string stub=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs/panel.py"));
            process=Process.Start(new ProcessStartInfo("python3",stub+" "+port+" "+Uploads){UseShellExecute=false,RedirectStandardOutput=true});
            // Blocks until the panel writes its first output line, so no test starts before that
            // line appears.
            process.StandardOutput.ReadLine();Url="https://localhost:"+port;
        }
        /// <summary>
        /// Each call loads the page again and takes the text of its second quoted string: for a
        /// page {"code": "X1"}, splitting on quotes gives {, code, ": ", X1, }, and index 3 is X1.
        /// </summary>
        public string NewCode(){using(WebClient web=new WebClient())return web.DownloadString(Url).Split('"')[3];}
        public void Dispose(){process.Kill();}
    }

    public class PanelTests:IClassFixture<Panel> {
        readonly Panel panel;
        public PanelTests(Panel panel){this.panel=panel;}

        /// <summary>
        /// The step relies on the dialog's text boxes being found in tree order, with the server
        /// box first and the code box second.
        /// </summary>
        static Action<Form> Fill(string server,string code){return f=>{TextBox[] boxes=All(f).OfType<TextBox>().ToArray();boxes[0].Text=server;boxes[1].Text=code;Press(f,"Pair computer");};}
        /// <summary>
        /// Answer must come before Click, because Click blocks until the form's work ends, and the
        /// pairing dialog opens during that work.
        /// </summary>
        void Pair(Form form){Answer(Fill(panel.Url,panel.NewCode()));Click(form,"Pair / Sync");}

        [Fact]
        public void PairStoresAPairingThatTheNextStartLoads_AndACodeIsRefusedWhenShortOrSpent(){
            string code=panel.NewCode();
            // The three steps cover the whole exchange: "abc" is refused, OK closes the error
            // message, and the pairing dialog opens again for the valid code.
            using(Form form=NewForm()){Answer(Fill(panel.Url,"abc"),Choose("OK"),Fill(panel.Url,code));Click(form,"Pair / Sync");}
            // NewForm(false) keeps the previous data folder, so this label shows the pairing that
            // the new form loaded at start.
            using(Form form=NewForm(false))Assert.Equal("Paired to "+panel.Url+" · Sync is manual",((Label)Get(form,"pairLabel")).Text);
            using(Form form=NewForm()){
                // A fresh data folder means the form is unpaired, and the code already spent above
                // must be refused.
                Answer(Fill(panel.Url,code),Choose("OK"));Click(form,"Pair / Sync");
                Assert.Contains("Error: This pairing code is not valid or was already used.",Log(form));
                Assert.Equal("Not paired · Reports stay on this computer",((Label)Get(form,"pairLabel")).Text);
            }
        }

        [Fact]
        public void SyncUploadsTheReviewedSnapshot(){
            using(Form form=NewForm()){
                Pair(form);Click(form,"Scan printers");
                Answer(Choose("Upload report"));Click(form,"Pair / Sync");
                Assert.Contains("Report synced.",Log(form));
            }
            // Single fails unless exactly one file is in the uploads folder.
            string upload=File.ReadAllText(Directory.GetFiles(panel.Uploads).Single());
            Assert.Contains("\"action\": \"Inventory scan\"",upload);
            Assert.Contains("\"name\": \"PDF\"",upload);
        }

        [Fact]
        public void DisconnectRevokesTheToken_SoALaterSyncFails(){
            using(Form form=NewForm()){
                // The config is saved before Disconnect, so that Set can put the revoked token
                // back and the next sync reaches the panel, which then refuses it.
                Pair(form);Click(form,"Scan printers");object config=Get(form,"config");
                Answer(Choose("Yes"));Click(form,"Disconnect");
                Assert.Contains("Device disconnected.",Log(form));
                Assert.Equal("Not paired · Reports stay on this computer",((Label)Get(form,"pairLabel")).Text);

                Set(form,"config",config);Answer(Choose("Upload report"),Choose("OK"));Click(form,"Pair / Sync");
                Assert.Contains("Error: This device is not paired or its access was revoked.",Log(form));
            }
        }
    }
}
