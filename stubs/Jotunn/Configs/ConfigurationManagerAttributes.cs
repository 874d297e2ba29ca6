// Stand-in for Jotunn (Configs): the tag a config entry carries for the configuration manager.
namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public int? Order;
    }
}
