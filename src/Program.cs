/*
 * Starts the app once per session: a second instance finds the named mutex already held and exits.
 * The message loop then runs JetContext, with UI-thread exceptions reported through UI.Error.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace JetSS;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using Mutex instance = new(true, @"Local\JetSS.AlexMorgan", out bool createdNew);
        if (!createdNew) { MessageBox.Show("JetSS zaten açık. Saat yanındaki simgeden kullanabilirsin.", "JetSS"); return; }
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) => UI.Error(e.Exception);
        // A startup failure is reported with a hint about the Visual C++ runtime added.
        try { Application.Run(new JetContext()); }
        catch (Exception exception) { UI.Error(new InvalidOperationException(exception.Message + "\n\nVideo bileşeni yüklenemiyorsa Microsoft Visual C++ 2015–2022 x64 Redistributable kurulumunu kontrol et.", exception)); }
    }
}
