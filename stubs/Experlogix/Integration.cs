// Stand-in for the Experlogix configurator's SDK: the host's integration types that DfoIntegratorExtension uses.
// It is not the maker's code; the base hooks do nothing but set their out values.
using System.Xml.XPath;
using Experlogix.MPC.Common;
using Experlogix.MSAx.Core;

namespace Experlogix.MSAx.Core
{
    public enum MSAxConfigurableType { SalesOrder, SalesQuotation }
}

namespace Experlogix.MPC.Common
{
    public class ValidationResult { }
}

namespace Experlogix.MPC.Common.Integration
{
    public enum SaveType { Order, Quote }

    public interface ISaveContext
    {
        int LineItemId { get; }
        SaveType SaveType { get; }
    }

    public class SaveContext : ISaveContext
    {
        public int LineItemId { get; set; }
        public SaveType SaveType { get; set; }
        public bool IsNewConfiguration { get; set; }
    }

    public class ConfigExtensionDataBase { }
}

namespace Experlogix.MPC.Common.Integration.MSAx
{
    using Experlogix.MPC.Common.Integration;

    public class Company { public string Name { get; set; } }

    public class AxIdentifier
    {
        public Company Company { get; set; } = new Company();
        public string WebServiceServer { get; set; }
    }

    public class EntityIdentifier { public string Id { get; set; } }

    public class DynamicServiceContext
    {
        public string UsedOAuthHeader { get; set; }
        public EntityIdentifier EntityIdentifier { get; set; } = new EntityIdentifier();
    }

    public class AxEntity { public MSAxConfigurableType ObjectType { get; set; } }

    public class AxContext
    {
        public AxIdentifier AxIdentifier { get; set; } = new AxIdentifier();
        public DynamicServiceContext DynamicServiceContext { get; set; } = new DynamicServiceContext();
        public AxEntity AxEntity { get; set; } = new AxEntity();
    }

    public abstract class AxWebIntegratorExtensionBase
    {
        public virtual void Begin() { }
        public virtual void End() { }

        public virtual void BeforeSaveToAx(AxContext axContext, string xmlConfiguration, ISaveContext saveContext, out bool cancel) { cancel = false; }
        public virtual void AfterSaveToAx(AxContext axContext, bool successful, string xmlConfiguration, ISaveContext saveContext) { }
        public virtual void BeforeCreateEntity(AxContext axContext, string xmlConfiguration, out bool cancel) { cancel = false; }
        public virtual void AfterCreateEntity(AxContext axContext, bool successful, string xmlConfiguration) { }
        public virtual void ValidateEntity(AxContext axContext, string xmlConfiguration, out ValidationResult validationResult) { validationResult = new ValidationResult(); }

        public virtual ConfigExtensionDataBase GetExtensionData(XPathNavigator lineItem, SaveContext saveContext, out bool cancel) { cancel = false; return null; }
        public virtual void BeforeSave(string xmlConfiguration, SaveContext saveContext, out bool cancel) { cancel = false; }
        public virtual void AfterSave(bool successful, string xmlConfiguration, SaveContext saveContext) { }
    }
}
