/*
 * A repository with no members of its own, passing an empty string to RepositoryBase.
 */
using Newtonsoft.Json;

namespace AllaZa.Repository
{
    public class ModelRepository : RepositoryBase
    {
        public ModelRepository() : base("")
        {

        }
    }
}
