using Velopack;

namespace Shrinkr;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack has to run before we touch WPF or create any window.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
