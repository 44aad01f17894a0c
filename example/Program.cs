/*
 * Prints each registered effect's name, description and class ID, then creates the effect against
 * a hidden form's window and prints its interface level, windowing and preset names, or a failure
 * note.
 */
using System;
using System.Windows.Forms;
using WMPEffects.Interop;

class Program
{
    static void Main()
    {
        // A hidden form stands for the host's window.
        using (var host = new Form())
            foreach (InstalledEffect installed in WMPEffect.InstalledEffects)
            {
                Console.WriteLine($"{installed.Name}: {installed.Description} {installed.ClsId}");
                // Reading Handle creates the form's window without showing it; a null result means
                // the effect could not be created or set up.
                WMPEffect effect = WMPEffect.SelectEffect(installed, host.Handle);
                if (effect == null)
                    Console.WriteLine("  could not be selected");
                else
                    Console.WriteLine($"  IsIWMPEffect2: {effect.IsIWMPEffect2}, IsWindowLess: {effect.IsWindowLess}, presets: {string.Join(", ", Array.ConvertAll(effect.Presets, p => p.Name))}");
            }
    }
}
