// Namespaces that files of this part import but that hold nothing these files use.
namespace IXVEVO.SmartHealthLib.AppLogger { }
namespace IXVEVO.SmartHealthLib.AppServices { }
namespace IXVEVO.SmartHealthLib.AppServices.Models { }
namespace IXVEVO.SmartHealthLib.DataService { }
namespace IXVEVO.SmartHealthLib.Readers { }
namespace IXVEVO.SmartHealthLib.Updates { }
namespace IXVEVO.SmartHealth.Config { }
namespace IXVEVO.SmartHealth.Security.Secureboot { }
namespace ActiveCareNotification { }
namespace ConfigEventSchema { }
namespace IXVEVO.Hsa.Helpers { }
namespace IXVEVO.Hsa.Models { }
namespace IXVEVO.Analytics.Sampling { }
