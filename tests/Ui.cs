/*
 * Drives MainForm by reflection and through the WinForms message loop on the test thread. The
 * usual order is NewForm, then Answer to queue dialog steps, then Click, which presses a button
 * and pumps messages until the form's busy flag clears. Test parallelization is disabled because
 * NewForm sets a process-wide environment variable and the test thread's synchronization context,
 * and the tests share one CUPS.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Reflection;using System.Threading;using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireRex.Tests {
    // Drives MainForm as a user does: clicks its buttons, answers its dialogs, waits for its work.
    static class Ui {
        public static readonly Type MainForm=Type.GetType("BrireRex.MainForm, BrireRex");

        // A shown MainForm with its own empty data folder, so that no pairing is stored.
        public static Form NewForm(bool newFolder=true){
            // With newFolder false the variable keeps its last value, so a new form sees the
            // previous form's stored data.
            if(newFolder)Environment.SetEnvironmentVariable("XDG_DATA_HOME",Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString())).FullName);
            // Work that the form posts back to its thread then runs when DoEvents pumps messages
            // here.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Passing true also allows a non-public constructor.
            Form form=(Form)Activator.CreateInstance(MainForm,true);form.Show();Application.DoEvents();return form;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a mistyped field fails with
        /// NullReferenceException.
        /// </summary>
        public static object Get(object o,string field){return o.GetType().GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(o);}
        public static void Set(object o,string field,object value){o.GetType().GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).SetValue(o,value);}
        public static string Log(Form form){return ((TextBox)Get(form,"log")).Text;}

        public static IEnumerable<Control> All(Control root){foreach(Control c in root.Controls){yield return c;foreach(Control d in All(c))yield return d;}}
        /// <summary>
        /// Ampersands are removed before matching, so "&amp;Save" matches "Save"; First throws if
        /// no button matches.
        /// </summary>
        public static void Press(Control root,string text){All(root).OfType<Button>().First(b=>b.Text.Replace("&","")==text).PerformClick();}

        // Clicks a button of the form and waits until the work it starts, and what follows it, is done.
        public static void Click(Form form,string button){
            Press(form,button);
            Stopwatch clock=Stopwatch.StartNew();
            // Messages are pumped every 20 ms while busy is true, and the test fails once 90
            // seconds have passed.
            while((bool)Get(form,"busy")){Assert.True(clock.Elapsed<TimeSpan.FromSeconds(90),"timed out");Application.DoEvents();Thread.Sleep(20);}
            // One more pump handles messages posted as the work ended.
            Application.DoEvents();
        }

        // Answers the next dialogs that open, one step each, in order.
        public static void Answer(params Action<Form>[] steps){
            Queue<Action<Form>> queue=new Queue<Action<Form>>(steps);Form last=null;
            System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=100};
            timer.Tick+=delegate{
                // The newest visible modal form is taken as the dialog to answer.
                Form top=Application.OpenForms.Cast<Form>().LastOrDefault(f=>f.Modal&&f.Visible);
                // Skipping the form already answered keeps one dialog from getting two steps, so
                // each step waits for a new dialog.
                if(top==null||top==last)return;
                last=top;Action<Form> step=queue.Dequeue();if(queue.Count==0)timer.Stop();
                top.BeginInvoke((MethodInvoker)delegate{step(top);});
            };
            timer.Start();
        }
        public static Action<Form> Choose(string button){return f=>Press(f,button);}

        public static ListViewItem Row(Form form,string printer){return ((ListView)Get(form,"list")).Items.Cast<ListViewItem>().First(i=>i.Text==printer);}

        public static string Sh(string command){
            // The command is wrapped in single quotes, so it must not contain one. Only standard
            // output is returned, and the exit code is ignored.
            using(Process p=Process.Start(new ProcessStartInfo("/bin/sh","-c '"+command+"'"){UseShellExecute=false,RedirectStandardOutput=true})){string output=p.StandardOutput.ReadToEnd();p.WaitForExit();return output;}
        }
    }
}
