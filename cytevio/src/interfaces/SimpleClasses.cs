namespace cytevio.interfaces
{
    #region data.Msg
    public class Msg
    {
        /// <summary>
        /// Message Type
        /// </summary>
        public readonly MsgType Type;

        /// <summary>
        /// Message text
        /// </summary>
        public readonly string Text;

        /// <summary>
        /// Constructor
        /// </summary>
        public Msg(MsgType type, string text)
        {
            Type = type;
            Text = text;
        }
    }
    #endregion

    #region data.State
    /// <summary>
    /// Implementation of IState<U>
    /// </summary>
    public class State<U> : IState<U>
    {
        /// <summary>
        /// State value
        /// </summary>
        private readonly U state;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="state">state value</param>
        public State(U state)
        {
            this.state = state;
        }

        /// <summary>
        /// State object implementation
        /// </summary>
        public U StateObj => state;
    }

    /// <summary>
    /// The private constructor makes Value the only instance, used as a result for operations that
    /// return nothing.
    /// </summary>
    public class Void {
        private Void() {

        }

        public static readonly Void Value = new Void();
    }
    #endregion

    public class Options
    {
        public bool IncludeNulls;

        public bool Indented;

        public string TestName;
    }

    public class TPCat
    {
        public readonly string Prefix;
        public readonly string Name;
        public readonly int blockID;

        /// <summary>
        /// blockID is kept as given and groups the category's trace items.
        /// </summary>
        public TPCat(string prefix, string name, int blockID){
            this.Prefix = prefix;
            this.Name = name;
            this.blockID = blockID;
        }
    }
}
