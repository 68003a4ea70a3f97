using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.Client;
using Shared.Client.Managers;
using Shared.Client.Services;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf;

/// <summary>
/// The program start: reads appsettings.json (ServerUrl, and the session's TerminalId, UserId, ApplicationMode and
/// HasOfflineSupport), builds the container, hands it to ServiceLocator, connects to the server and opens the
/// terminal window. Closing that window ends the program.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var json = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var session = JsonSerializer.Deserialize<SessionManager>(json, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
        var serverUrl = JsonDocument.Parse(json).RootElement.GetProperty("ServerUrl").GetString()!;

        ServiceLocator.ServiceProvider = new ServiceCollection()
            .AddLogging(logging => logging.AddDebug())
            .AddSingleton(session)
            .AddClientRuntime(serverUrl)
            .AddWpfTerminal()
            .BuildServiceProvider();

        try
        {
            await ServiceLocator.GetRequiredService<ApiClient>().StartAsync();
        }
        catch (Exception ex)
        {
            ServiceLocator.GetRequiredService<IMessageDialogService>().ShowError(ex.Message, $"Sem ligação ao servidor {serverUrl}");
            Shutdown();
            return;
        }

        MainWindow = new TerminalWindow();
        MainWindow.Show();
    }
}
