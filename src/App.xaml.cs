using System.Windows;

namespace DorviZo.Agent;

/// <summary>
/// The start: no main window. The overlay is shown only while a viewer is connected, and the
/// program ends when the connection to the server ends.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--uninstall"))
        {
            AgentConfig.UnregisterStartup();
            AgentConfig.Delete();
            Shutdown();
            return;
        }

        try
        {
            var config = AgentConfig.Load();
            var service = new AgentService(config);
            if (!config.IsConfigured)
            {
                if (string.IsNullOrEmpty(config.DeviceName))
                    config.DeviceName = Environment.MachineName;
                await service.RegisterAsync();
                config.Save();
            }
            if (!AgentConfig.IsStartupRegistered())
                AgentConfig.RegisterStartup();

            service.OnViewerConnected += viewerId => Dispatcher.Invoke(() =>
            {
                var overlay = new AgentOverlay(service, viewerId);
                overlay.OnDisconnectRequested += () => service.Disconnect(viewerId);
                overlay.Show();
            });
            await service.RunAsync();
            Shutdown();
        }
        catch
        {
            // Registration or the connection failed; there is nothing to show, so the agent exits.
            Shutdown(1);
        }
    }
}
