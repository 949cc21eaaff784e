using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Devices;
using Microsoft.Phone.Tasks;
using System.Reflection;
using System.Windows;
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY.Helpers
{
    /// <summary>
    /// Saves the last crash to isolated storage and offers it by e-mail on the next start.
    /// </summary>
    public static class LittleWatson
    {
        private const string Filename = "LittleWatson.txt";

        /// <summary>
        /// Reports an exception, saving the stack trace to isolated storage.  Should be called from the exception
        /// handler for UnhandledException events on the Application object.
        /// </summary>
        public static void ReportException(Exception ex)
        {
            try
            {
                // Get the isolated storage for this application.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Only the most recent crash is kept; an earlier unsent report is overwritten.
                    SafeDeleteFile(store);

                    using (var output = new StreamWriter(store.CreateFile(Filename)))
                    {
                        Exception currentException = ex;
                        // Writes the whole inner-exception chain, separating each level with
                        // "----".
                        while (currentException != null)
                        {
                            output.WriteLine("{1} ({0})", currentException.GetType().Name, currentException.Message);
                            output.WriteLine(currentException.StackTrace);
                            if (currentException.InnerException != null)
                                output.WriteLine("----");
                            currentException = currentException.InnerException;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }


        /// <summary>
        /// Checks for the existence of a previous exception stack trace, and if one is found, allows
        /// the user to send it to a previously-designated email recipient.
        /// </summary>
        public static void CheckForPreviousException()
        {
            try
            {
                string contents = null;

                // Get the isolated storage for this application.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Check to see if the saved stack trace exists.
                    if (store.FileExists(Filename))
                    {
                        // Read it.
                        using (var input = new StreamReader(store.OpenFile(Filename, FileMode.Open, FileAccess.Read, FileShare.None)))
                        {
                            // FileShare.None is used while reading; the file is deleted straight
                            // after so the prompt appears only once.
                            contents = input.ReadToEnd();
                        }

                        // Immediately delete it so the user isn't prompted twice.
                        SafeDeleteFile(store);
                    }
                }

                // If a stack trace was found, offer it up to be sent.
                if (contents != null)
                {
                    if (MessageBox.Show(AppResources.SendCrash, "Crash Report", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        // Send a support email with the stack trace in the message body.
                        if (Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator)
                        {
                            // The emulator has no mail client, so the report is shown in a message
                            // box instead.
                            MessageBox.Show(contents);
                        }
                        else
                        {
                            var email = new EmailComposeTask
                            {
                                To = "crash-reports@vendor.example",
                                Subject = "PuTTY Crash Report - v" + Assembly.GetExecutingAssembly().GetName().Version,
                                Body = contents,
                            };
                            // Deleted again before opening the mail composer, since the app may be
                            // suspended before the finally runs.
                            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                                SafeDeleteFile(store);
                            email.Show();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                // Runs even after a read or mail failure, so a broken report never prompts on
                // every start.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    SafeDeleteFile(store);
            }
        }

        /// <summary>
        /// Deletes the exception stack trace file from isolated storage, if it exists.
        /// </summary>
        private static void SafeDeleteFile(IsolatedStorageFile store)
        {
            try
            {
                store.DeleteFile(Filename);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
