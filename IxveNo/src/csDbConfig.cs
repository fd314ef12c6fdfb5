/*
 * Holds the connection string that generalEntities passes to its base constructor.
 */
namespace IxveNo
{
    public class csDbConfig
    {
        public static string generalBaseStr;

        public csDbConfig(){}

    }
}
