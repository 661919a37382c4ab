/*
 * Sends every unhandled exception (UI dispatcher, unobserved task, other threads) to
 * AnalysisServices and then ends the process with exit code 0. At startup it quits if too many
 * copies are running, fills an empty AboutUs.Instance.Language from the current culture, moves the
 * matching language dictionary to the end of the merged resources, and starts analytics.
 */
using GoogleAnalysis.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WatermarkRemover.Helpers;

namespace WatermarkRemover
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // The handlers are subscribed in the constructor, so they are in place before Startup
            // runs and before any window is created.
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                //设置该属性，指示应用程序已处理异常
                e.Handled = true;
                AnalysisServices.SendExceptionTrack(e.Exception.ToString());
            }
            catch (Exception ex)
            {
                // If the first report throws, that new exception is reported instead; the finally
                // block exits in every case, so setting Handled never lets the app keep running.
                AnalysisServices.SendExceptionTrack(ex.ToString());
            }
            finally
            {
                Environment.Exit(0);
            }

        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var str = new System.Text.StringBuilder();
                //如果检测到终止，先输出终止信息
                if (e.IsTerminating)
                {
                    str.Append("非UI线程发生致命错误");
                }
                str.Append("非UI线程异常：");
                // ExceptionObject is typed as object and need not be an Exception, so any other
                // value is appended in its string form.
                if (e.ExceptionObject is Exception)
                {
                    str.Append(((Exception)e.ExceptionObject).ToString());
                }
                else
                {
                    str.Append(e.ExceptionObject);
                }
                AnalysisServices.SendExceptionTrack(str.ToString());
            }
            catch (Exception ex)
            {
                AnalysisServices.SendExceptionTrack(ex.ToString());
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // The task exception is marked observed and reported, and then the process exits at
            // once.
            e.SetObserved();
            AnalysisServices.SendExceptionTrack(e.Exception.ToString());
            Environment.Exit(0);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Other processes with this name are counted, excluding this one, and the app
                // exits if any is found, so only one copy runs.
                if (System.Diagnostics.Process.GetProcessesByName(
                 System.Diagnostics.Process.GetCurrentProcess().ProcessName).Where(
                            o => o.Id != System.Diagnostics.Process.GetCurrentProcess().Id).Count() > 0)
                {
                    Environment.Exit(0);
                }
                if (string.IsNullOrWhiteSpace(AboutUs.Instance.Language))
                {
                    // With no saved language, a culture such as en-US becomes the setting and
                    // selects Resource/Language/en-US.xaml below.
                    var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    AboutUs.Instance.Language = culture.Name;
                }

                var dictionaries = new System.Collections.Generic.List<ResourceDictionary>();
                foreach (ResourceDictionary d in System.Windows.Application.Current.Resources.MergedDictionaries)
                {
                    dictionaries.Add(d);
                }
                var requestedCulture = "Resource/Language/" + AboutUs.Instance.Language + ".xaml";
                var resourceDictionary = dictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
                if (resourceDictionary != null)
                {
                    // Removing and re-adding moves the dictionary to the end of
                    // MergedDictionaries, which WPF searches first, so its strings override those
                    // of other dictionaries.
                    Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                    Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
                }

                AnalysisServices.Init(
                 "YOUR_TRACKING_ID",
                 "去水印",
                 "1.0.1",
                 DataServicesPlatform.Tencent);
                // Any exception in the steps above is swallowed by the empty catch, and the
                // remaining steps are skipped.
                AnalysisServices.Start();
            }
            catch (Exception)
            {
            }
        }
    }
}
