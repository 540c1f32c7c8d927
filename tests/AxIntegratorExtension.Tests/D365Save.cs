using System;
using System.IO;
using System.Linq;
using Experlogix.MPC.Common.Integration;
using Experlogix.MPC.Common.Integration.MSAx;
using Experlogix.MSAx.Core;
using Newtonsoft.Json.Linq;

namespace AxIntegratorExtension.Tests
{
    /// <summary>
    /// One save of the example's line, as the configurator makes it, against the D365 F&amp;O stand-in that the README's
    /// test command starts. Each save has a company and an item of its own, so saves never see each other's records.
    /// </summary>
    public class D365Save
    {
        public static readonly string Server = Environment.GetEnvironmentVariable("D365_SERVER") ?? "localhost:8443";
        public const string SalesId = "SO-000123", QuoteId = "QT-000045";

        /// <summary>
        /// Nine characters, "c" and the first 8 hex digits of a new GUID, so each save keys its
        /// records under a company that no other save uses.
        /// </summary>
        public readonly string Company = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Item;
        public string Xml;
        public string Log = "";
        public DfoIntegratorExtension Extension = new DfoIntegratorExtension();

        public D365Save()
        {
            // The item is built from the company, so records keyed by item number are kept apart
            // per save too.
            Item = "DOOR-" + Company;
            Xml = Example("configuration.xml");
        }

        /// <summary>Stores the example's records, less the entities named, in the stand-in.</summary>
        public D365Save Seed(params string[] without)
        {
            // Every record of every entity in records.json is posted, except the entities named.
            // The out value of each post is thrown away, so a failed post does not stop the seed.
            foreach (var entity in JObject.Parse(Example("records.json")).Properties().Where(e => !without.Contains(e.Name)))
            {
                foreach (var record in entity.Value)
                {
                    JsonHttpClient.PostData(Url(entity.Name), record.ToString(), "Bearer test", out _);
                }
            }
            return this;
        }

        /// <summary>
        /// The fixture files are written for company "usmf" and item "DOOR-100". Both are swapped
        /// for this save's own values.
        /// </summary>
        public string Example(string file) =>
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Replace("usmf", Company).Replace("DOOR-100", Item);

        public static string Url(string entity) => "https://" + Server + "/data/" + entity;

        public AxContext Context(bool quote = false)
        {
            var context = new AxContext();
            context.AxIdentifier.Company.Name = Company;
            context.AxIdentifier.WebServiceServer = Server;
            context.DynamicServiceContext.UsedOAuthHeader = "Bearer test";
            // The order and quote ids are fixed and shared by all saves. Only the company keeps
            // them apart.
            context.DynamicServiceContext.EntityIdentifier.Id = quote ? QuoteId : SalesId;
            context.AxEntity.ObjectType = quote ? MSAxConfigurableType.SalesQuotation : MSAxConfigurableType.SalesOrder;
            return context;
        }

        /// <summary>Runs BeforeSaveToAx and AfterSaveToAx on line 0, keeping what the extension logged.</summary>
        public D365Save Run(bool quote = false, bool successful = true)
        {
            var saveContext = new SaveContext { LineItemId = 0, SaveType = quote ? SaveType.Quote : SaveType.Order };
            // Standard error is swapped for a writer so that what the extension logs there can be
            // read back from Log.
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                // The cancel flag is ignored, so AfterSaveToAx runs whatever BeforeSaveToAx
                // decides.
                Extension.BeforeSaveToAx(Context(quote), Xml, saveContext, out bool cancel);
                Extension.AfterSaveToAx(Context(quote), successful, Xml, saveContext);
            }
            finally
            {
                // This is restored in finally, so a hook that throws does not leave standard error
                // captured for later tests.
                Console.SetError(error);
            }
            // Log is set only when both hooks return. If one throws, it keeps its previous value.
            Log = log.ToString();
            return this;
        }

        /// <summary>The records of an entity that match the filter, this company's when there is none.</summary>
        public JObject[] Get(string entity, string filter = null) =>
            JObject.Parse(JsonHttpClient.GetData(Url(entity) + "?$filter=" + (filter ?? "dataAreaId eq '" + Company + "'"), "Bearer test"))["value"]
                .Cast<JObject>().ToArray();

        /// <summary>
        /// A record without the field gives null in the array.
        /// </summary>
        public string[] Values(string entity, string field) => Get(entity).Select(r => (string)r[field]).ToArray();
    }
}
