/*
 * Process-wide singleton that, once given a service provider, hooks Visual Studio solution events
 * and answers queries about the open solution through the DTE automation model. Setting
 * ServiceProvider on the UI thread triggers the subscription, so the provider must be set before
 * the other members are used. The subscription and the solution queries require the UI thread and
 * throw elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace BrariTro.Intellisense.Model
{
    public class VisualStudioServiceHandler
    {
        public static VisualStudioServiceHandler Instance { get; private set; } = new VisualStudioServiceHandler();

        /// <summary>
        /// Toggled by SolutionEvents_Opened so that it acts only on every other Opened event.
        /// </summary>
        private bool m_solutionOpenCalled;
        private IServiceProvider m_serviceProvider;
        /// <summary>
        /// Kept in a field so the DTE event object, and with it the Opened handler, stays
        /// referenced.
        /// </summary>
        private EnvDTE.SolutionEvents m_solutionEvents;
        private IVsSolution m_vsSolution;

        static VisualStudioServiceHandler()
        {
        }

        private VisualStudioServiceHandler()
        {
        }

        public IServiceProvider ServiceProvider
        {
            get
            {
                return m_serviceProvider;
            }
            // Every assignment runs the event subscription again.
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread("ServiceProvider");
                m_serviceProvider = value;
                InitResourceFiles();
            }
        }

        private void InitResourceFiles()
        {
            Dispatcher.CurrentDispatcher.VerifyAccess();
            SubscribeToSolutionOpenEvent();
        }

        public void SubscribeToSolutionOpenEvent()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SubscribeToSolutionOpenEvent");
            var dte2 = (EnvDTE80.DTE2)ServiceProvider?.GetService(typeof(EnvDTE.DTE));
            m_solutionEvents = dte2.Events.SolutionEvents;
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
            m_solutionEvents.Opened += SolutionEvents_Opened;
#pragma warning restore VSTHRD010 // Invoke single-threaded types on Main thread

            // Throws InvalidOperationException when the solution service is unavailable.
            m_vsSolution = (IVsSolution)ServiceProvider.GetService(typeof(SVsSolution)) ?? throw new InvalidOperationException();
            m_vsSolution.AdviseSolutionEvents((IVsSolutionEvents)m_solutionEvents, out var _);
        }

        private void SolutionEvents_Opened()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SolutionEvents_Opened");
            // The first event sets the flag and reads the path, and the next one only clears it.
            // With three Opened events, the first and third do the work.
            if (m_solutionOpenCalled)
            {
                m_solutionOpenCalled = false;
                return;
            }
            m_solutionOpenCalled = true;
            GetSolutionPath();
        }

        public string GetSolutionPath()
        {
            Dispatcher.CurrentDispatcher.VerifyAccess();
            ThreadHelper.ThrowIfNotOnUIThread("GetSolutionPath");

            EnvDTE.Solution solution = ((EnvDTE80.DTE2)ServiceProvider?.GetService(typeof(EnvDTE.DTE))).Solution;
            // Null when DTE reports no solution object.
            return solution?.FullName;
        }

        public bool IsSolutionOpen()
        {
            Dispatcher.CurrentDispatcher.VerifyAccess();
            ThreadHelper.ThrowIfNotOnUIThread("IsSolutionOpen");

            var dte2 = (EnvDTE80.DTE2)ServiceProvider?.GetService(typeof(EnvDTE.DTE));
            // Also reached when ServiceProvider is null, because the null-conditional call then
            // yields null.
            if (dte2 == null)
                throw new InvalidOperationException("Visual Studio core automation interface DTE could not be aqcuired.");

            return dte2.Solution.IsOpen;
        }
    }
}
