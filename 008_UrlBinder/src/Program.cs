/*
 * Reads key=value command-line arguments and then does one of three jobs: generate a default TLS
 * certificate, generate a named client certificate, or register a URL so it can be opened without
 * elevation, optionally with a certificate thumbprint. The bare GenerateDefaultCertificate
 * argument wins over createclientcertificate, and URL registration runs only on Windows. In URL
 * mode a missing URL or application id is asked for on the console. The result is saved in
 * SharedSettings.LastUrlBinderError and returned as exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Http;

namespace UrlBinder
{
    class Program
    {
        static int Main(string[] args)
        {
            EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI());

            string url = "";
            string appGuid = "";
            string thumbprint = "";
            string clientCertName = "DravaZoClientCertificate";
            bool createClientCertificate = false;
            bool generateDefaultCertificate = Array.IndexOf(args, "GenerateDefaultCertificate") >= 0; // as MLLPHelpers runs it

            Dictionary<string, string> args2 = new Dictionary<string, string>();
            foreach (var arg in args)
            {
                // Keys are lowercased, so Url=x and url=x match the same key, and a repeated key
                // keeps its last value. An argument with no '=' or more than one, such as a=b=c
                // (three parts), is ignored.
                var split = arg.Split('=');
                if (split.Length == 2)
                {
                    args2[split[0].ToLower()] = split[1];
                }
            }

            if (args2.ContainsKey("url")) { url = args2["url"]; }
            if (args2.ContainsKey("certificatename")) { clientCertName = args2["certificatename"]; }
            // Only the key's presence counts, so createclientcertificate=no still turns this mode
            // on.
            if (args2.ContainsKey("createclientcertificate")) { createClientCertificate = true; }

            // Both certificate modes skip the prompts, so they can run without console input.
            if (!createClientCertificate && !generateDefaultCertificate)
            {
                if (url == "")
                {
                    Console.WriteLine("What is the URL");
                    url = Console.ReadLine();
                }
                if (args2.ContainsKey("applicationid")) { appGuid = args2["applicationid"]; }
                if (appGuid == "")
                {
                    ConsoleKeyInfo info = new ConsoleKeyInfo();
                    // A default ConsoleKeyInfo has neither key, so the menu shows at least once
                    // and repeats until the top-row 1 or 2 key is pressed.
                    while (info.Key != ConsoleKey.D1 && info.Key != ConsoleKey.D2)
                    {
                        Console.WriteLine("");
                        Console.WriteLine("Which application:");
                        Console.WriteLine("1. DravaZo");
                        Console.WriteLine("2. Integration Host");
                        info = Console.ReadKey();
                    }
                    appGuid = "d6928ca8-e8bc-4ff7-9099-85a168c96061";
                    // Key 1 keeps the id set above; key 2 replaces it.
                    if (info.Key == ConsoleKey.D2)
                    {
                        appGuid = "c5198a6b-9e11-4535-a634-2b47154dcfc5";
                    }
                }

                if (args2.ContainsKey("thumbprint")) { thumbprint = args2["thumbprint"]; }
            }

            try
            {
                if (generateDefaultCertificate)
                {
                    HttpHelpers.GenerateDefaultCertificateForTls();
                }
                else if (createClientCertificate)
                {
                    HttpHelpers.GenerateClientCertificate(clientCertName);
                }
                else if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException("Binding a URL to http.sys needs Windows (netsh and the Local Machine certificate store).");
                }
                else if (string.IsNullOrEmpty(thumbprint))
                {
                    HttpHelpers.WithoutElevatingEnableUrlToBeOpenedWithoutElevation(url, appGuid);
                }
                else
                {
                    HttpHelpers.WithoutElevatingEnableUrlToBeOpenedWithoutElevation(url, appGuid, thumbprint);
                }
                // Clearing the saved error on success keeps an earlier failure message from
                // staying behind.
                SharedSettings.LastUrlBinderError = "";
                Console.WriteLine("Success");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                SharedSettings.LastUrlBinderError = ex.Message;
                // Any failure, including the non-Windows case, ends with exit code 1 after the
                // full exception text is printed.
                return 1;
            }

            return 0;
        }
    }
}
