/*
 * Message types that each pair ManagementRequest's fields with one Settings object: the base
 * ServiceSettings for the manager, and the Integrate, PMS and calling settings classes for those
 * services.
 */
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Call;
using Integrate.SharedSchemas.ServiceManagement;

namespace IntegrateManagerService.Models
{
    /// <summary>
    /// Settings update for the manager itself.
    /// </summary>
    public class ManagerSettingsRequest : ManagementRequest
    {
        public ServiceSettings Settings { get; set; }
    }

    public class IntegrateSettingsRequest : ManagementRequest
    {
        public IntegrateServiceSettings Settings { get; set; }
    }

    public class PmsSettingsRequest : ManagementRequest
    {
        public PmsServiceSettings Settings { get; set; }
    }

    public class CallingSettingsRequest : ManagementRequest
    {
        public CallingServiceSettings Settings { get; set; }
    }
}
