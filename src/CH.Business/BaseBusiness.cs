using System.Linq;
using PI.Data;

namespace CH.Business
{
    public class BaseBusiness
    {
        /// <summary>
        /// The stored text for key, or defaultValue when none is stored.
        /// </summary>
        public static string GetDBString(string key, string defaultValue)
        {
            using (pidevEntities db = new pidevEntities())
            {
                return db.PI_Resources.Where(a => a.ResourceKey == key).Select(a => a.ResourceValue).FirstOrDefault() ?? defaultValue;
            }
        }
    }
}
