namespace ALVOTOR.Params
{
    /// <summary>
    /// A start-source parameter (by define name) and the value that "Set control" writes to
    /// every set.
    /// </summary>
    public class StartDef
    {
        public string name;
        public int value;

        public StartDef(string name, int value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
