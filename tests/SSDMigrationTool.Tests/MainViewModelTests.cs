/*
 * Runs MainViewModel's commands and catches what they send through the shared MVVM Light
 * Messenger. Each test registers a throwaway receiver under each token and unregisters it in
 * finally, so a failing command cannot leave it subscribed for later tests.
 */
using GalaSoft.MvvmLight.Messaging;
using SSDMigrationTool.ViewModel;
using System.Resources;
using Xunit;

namespace SSDMigrationTool.Tests
{
    /// <summary>
    /// What the main window's Exit and Min buttons send to its receivers.
    /// </summary>
    public class MainViewModelTests
    {
        [Fact]
        public void ExitSendsTheExitTextToMainExit()
        {
            string received = null;
            var receiver = new object();
            Messenger.Default.Register<string>(receiver, "MainExit", msg => received = msg);
            try
            {
                new MainViewModel().ExitCommand.Execute(null);
            }
            finally
            {
                Messenger.Default.Unregister(receiver);
            }

            // The expected text comes from the Lang resources; checking it is non-empty first
            // stops the equality passing when both the resource and the message are null.
            string exit = new ResourceManager("SSDMigrationTool.Properties.Languages.Lang", typeof(MainViewModel).Assembly).GetString("Exit");
            Assert.False(string.IsNullOrEmpty(exit));
            Assert.Equal(exit, received);
        }

        [Fact]
        public void MiniSendsEmptyTextToMinWindowOnly()
        {
            string minimised = null;
            string exited = null;
            var receiver = new object();
            Messenger.Default.Register<string>(receiver, "MinWindow", msg => minimised = msg);
            Messenger.Default.Register<string>(receiver, "MainExit", msg => exited = msg);
            try
            {
                new MainViewModel().MiniCommand.Execute(null);
            }
            finally
            {
                Messenger.Default.Unregister(receiver);
            }

            Assert.Equal("", minimised);
            // Minimising sends only on MinWindow; exited staying null shows nothing was sent under
            // MainExit.
            Assert.Null(exited);
        }
    }
}
