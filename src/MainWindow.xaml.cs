/*
 * Downloads an installer package into a folder beside the running program and starts it, showing
 * progress in the window. When the window loads, a BackgroundWorker runs DoWork off the UI thread.
 * DoWork reports status, errors and closing through three helpers that queue each action onto the
 * UI dispatcher, since the worker can't touch controls directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private BackgroundWorker Worker;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // No RunWorkerCompleted handler is attached, so the helpers are the only way results
            // reach the window.
            this.Worker = new BackgroundWorker();
            this.Worker.DoWork += this.DoWork;
            this.Worker.RunWorkerAsync();
        }

        public void LogExceptionThrownInBackgroundWorker(Exception ex)
        {
            // InvokeAsync queues the message box and returns at once, so the worker ends without
            // waiting for it to be dismissed.
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show(ex.Message, "Setup"));
        }

        public void SetMessageFromBackgroundWorker(string msg)
        {
            Application.Current.Dispatcher.InvokeAsync(() => this.MessageBlock.Text = msg);
        }

        public void CloseWindowFromBackgroundWorker()
        {
            Application.Current.Dispatcher.InvokeAsync(() => this.Close());
        }

        public void DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.SetMessageFromBackgroundWorker("Getting ready...");
                Uri uri = new Uri("https://www.torvezo.example/software/Torvezo_Internet_Filter_2023/Setup.msi");
                // The first command-line argument is the executable path, so the subfolder is
                // created next to the program.
                string dir = System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\Torvezo Internet Filter 2023";
                if(!Directory.Exists(dir)) {
                        Directory.CreateDirectory(dir);
                    }
                string filePath = System.IO.Path.Combine(dir, "setup.msi");
                var oldFileInfo = new FileInfo(filePath);
                // Any earlier download is removed before fetching; FileMode.Create below would
                // also overwrite it.
                if(oldFileInfo.Exists) {
                        File.Delete(filePath);
                    }
                this.SetMessageFromBackgroundWorker("Connecting to the server...");
                if(uri.Scheme == "http" || uri.Scheme == "https") {
                        using (HttpWebResponse response = (HttpWebResponse) WebRequest.Create(uri).GetResponse()) {
                            using(FileStream file = new FileStream(filePath, FileMode.Create)) {
                                using (Stream receiveStream = response.GetResponseStream()) {
                                    this.SetMessageFromBackgroundWorker("Downloading the installer...");
                                    // The whole body is copied synchronously on the worker thread;
                                    // an HTTP error status makes GetResponse throw before the file
                                    // is opened.
                                    receiveStream.CopyTo(file);
                                }
                            }
                        }
                    }

                this.SetMessageFromBackgroundWorker("Running the installer...");
                System.Diagnostics.Process process = new System.Diagnostics.Process() {
                    StartInfo = {
                            FileName = filePath
                        }
                };

                process.Start();
                // Close is queued only after Start returns, so the window does not wait for the
                // installer to finish.
                this.CloseWindowFromBackgroundWorker();
            }
            catch (Exception ex)
            {
                // Any failing step skips the remaining steps, and the window stays open.
                this.LogExceptionThrownInBackgroundWorker(ex);
            }
        }
    }
}
