/*
 * Pairs a numeric id with a name. The constructor simply assigns both fields.
 */
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public struct StateBehaviour
    {
        public long id;
        public string Name;

        public StateBehaviour(long id, string name)
        {
            this.id = id;
            this.Name = name;
        }
    }
}
