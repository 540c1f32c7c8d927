/*
 * Simulates one configurator save against a DfoIntegratorExtension. It fills an AxContext and
 * SaveContext from app settings, with the second argument choosing quotation or order identifiers.
 * It then reads the configuration XML named by the first argument. Finally it calls Begin, then
 * BeforeSaveToAx, then AfterSaveToAx only if the save was not cancelled, and always End, printing
 * what the extension reports after each hook.
 */
using System;
using System.Configuration;
using System.IO;
using Experlogix.MPC.Common.Integration;
using Experlogix.MPC.Common.Integration.MSAx;
using Experlogix.MSAx.Core;

namespace AxIntegratorExtension.Example
{
    /// <summary>
    /// Does the configurator's part when it saves a configured line to D365 F&amp;O: creates the extension and calls its hooks.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example.exe CONFIGURATION.xml [order|quote|failed]");
                // Exit code 2 marks a usage error; every completed run returns 0.
                return 2;
            }

            // Any mode other than "quote" is treated as an order save; "failed" differs only in
            // the success flag later passed to AfterSaveToAx.
            string mode = args.Length > 1 ? args[1] : "order";
            bool isQuote = mode == "quote";
            var settings = ConfigurationManager.AppSettings;

            var axContext = new AxContext();
            axContext.AxIdentifier.Company.Name = settings["Company"];
            axContext.AxIdentifier.WebServiceServer = settings["WebServiceServer"];
            axContext.DynamicServiceContext.UsedOAuthHeader = settings["OAuthHeader"];
            axContext.DynamicServiceContext.EntityIdentifier.Id = isQuote ? settings["QuoteId"] : settings["SalesOrderId"];
            axContext.AxEntity.ObjectType = isQuote ? MSAxConfigurableType.SalesQuotation : MSAxConfigurableType.SalesOrder;
            // int.Parse throws if LineItemId is missing or not numeric, so the run stops before
            // the extension is created.
            var saveContext = new SaveContext { LineItemId = int.Parse(settings["LineItemId"]), SaveType = isQuote ? SaveType.Quote : SaveType.Order };
            string xmlConfiguration = File.ReadAllText(args[0]);

            var extension = new DfoIntegratorExtension();
            extension.Begin();
            extension.BeforeSaveToAx(axContext, xmlConfiguration, saveContext, out bool cancel);
            Console.WriteLine("BeforeSaveToAx: company {0}, cancel {1}", extension.CompanyName, cancel);
            // When BeforeSaveToAx sets cancel, AfterSaveToAx is skipped but End still runs.
            if (!cancel)
            {
                bool successful = mode != "failed";
                extension.AfterSaveToAx(axContext, successful, xmlConfiguration, saveContext);
                Console.WriteLine("AfterSaveToAx: {0} {1}, successful {2}, {3} config line(s)", axContext.AxEntity.ObjectType, axContext.DynamicServiceContext.EntityIdentifier.Id, successful, extension.ConfigLines.Count);
            }
            extension.End();
            return 0;
        }
    }
}
