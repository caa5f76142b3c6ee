// Stands in for the configurator host program that loads Module_UH1H: it shows the module in a
// window, activates it once the window has loaded and deactivates it when the window closes.
using System;
using System.Windows;
using UH1H;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application app = new Application();
        Module_UH1H module = new Module_UH1H();
        Window window = new Window { Title = module.GetName(), Icon = module.GetImage(), Content = module, SizeToContent = SizeToContent.WidthAndHeight };
        window.Loaded += (sender, e) => module.ActivateModule();
        // Stops the poll thread, which would otherwise keep the process alive.
        window.Closed += (sender, e) => module.DeactivateModule();
        app.Run(window);
    }
}
