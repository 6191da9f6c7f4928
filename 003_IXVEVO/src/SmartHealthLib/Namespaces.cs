// Namespaces that the project's files import but that hold nothing those files use.
namespace IXVEVO.SmartHealthLib.AppLogger { }
namespace IXVEVO.SmartHealthLib.AppServices { }
namespace IXVEVO.SmartHealthLib.AppServices.Models { }
namespace IXVEVO.SmartHealthLib.DataService { }
namespace IXVEVO.SmartHealthLib.Readers { }
namespace IXVEVO.SmartHealthLib.Updates { }
namespace IXVEVO.SmartHealthLib.Consent { }
namespace IXVEVO.SmartHealth.Config { }
namespace IXVEVO.SmartHealth.Security.Secureboot { }
namespace ActiveCareNotification { }
namespace ConfigEventSchema { }
namespace IXVEVO.Hsa.Helpers { }
namespace IXVEVO.Hsa.Models { }
namespace IXVEVO.Analytics.Sampling { }
namespace IXVEVO.Analytics.Properties { }
namespace IXVEVO.Analytics.Helpers.WebEmitter.Request { }
namespace IXVEVO.ElasticDl.Helpers { }
