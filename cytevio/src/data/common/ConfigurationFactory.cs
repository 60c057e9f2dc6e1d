/*
 * Hands out DataObject instances bound to this factory, so nested objects they create come from it
 * too, and wraps a root object in an IConfiguration.
 */
using cytevio.interfaces;

namespace cytevio.data.common
{
    public class ConfigurationFactory : IConfigurationFactory
    {
        public IData Create() => new DataObject(this);

        public IData CreateData() => Create();

        /// <summary>A new empty data object on each call, so no caller changes another's</summary>
        public IData Empty => Create();

        public IData From(object source) => Create().Assign(source);

        /// <summary>
        /// A null root becomes a fresh empty object, so Root is never null.
        /// </summary>
        public IConfiguration CreateConfig(IData root) => new Configuration(root ?? Create());

        private class Configuration : IConfiguration
        {
            public IData Root { get; private set; }

            public Configuration(IData root)
            {
                Root = root;
            }
        }
    }
}
