/*
 * Starts a Windows Forms program that manages one Windows service chosen by name. The name is the
 * first command-line argument; without one, the user picks it in a SelectBox listing the value
 * names of a registry key under HKEY_LOCAL_MACHINE, or types it into an InputBox when that key
 * cannot be opened. Cancelling either dialog ends the program before any window opens. The chosen
 * name is passed to mainDisplay, which runs as the main form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SoldaRa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string serviceName = "";

            if(args.Count()< 1)
            {
                string title = "No Service Selected";
                string message = "You must choose a Service to configure.";

                string[] listServices;

                // Null comes back only when the key is missing; a key with no values gives an
                // empty array, which still goes to the SelectBox.
                listServices = getObnodexServices();
                if (listServices == null)
                {
                    Console.WriteLine("listServices == NULL");
                    InputBox dialog = new InputBox(message, title, "");

                    dialog.ShowDialog();
                    if(dialog.Answer == InputBox.AnswerValues.OK)
                    {
                        serviceName = dialog.TextEntered;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("listServices != NULL");
                     SelectBox dialog = new SelectBox(message, title, listServices, 0);

                    dialog.ShowDialog();
                    if(dialog.Answer == SelectBox.AnswerValues.OK)
                    {
                        serviceName = dialog.TextEntered;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                // Only the first argument is used and any others are ignored.
                serviceName = args[0];
            }

            Console.WriteLine("Service choose : <" + serviceName + ">");

            Application.Run(new mainDisplay(serviceName));
        }


        /// <summary>
        /// Each value name of the key, not its data, is taken as a service name, and the names are
        /// logged to the console; returns null when OpenSubKey finds no such key.
        /// </summary>
        static string[] getObnodexServices()
        {
            RegistryKey key = Registry.LocalMachine;
            key = key.OpenSubKey(@"Software\Obnodex\SoldaRa");
            
            if(key == null)
            {
                return null;
            }
            
            string[] names = key.GetValueNames();
            Console.WriteLine("List of key in <{0}>", key.Name);
            for(int cpt = 0; cpt < names.Count(); cpt++)
            {
                Console.WriteLine("\t{0}", names[cpt]);
            }
            key.Close();

            return names;
        }

    }
}
