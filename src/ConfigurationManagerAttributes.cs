namespace bossadd
{
    // Shared attributes class used by BossConfig for ConfigurationManager ordering/display
    public class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
