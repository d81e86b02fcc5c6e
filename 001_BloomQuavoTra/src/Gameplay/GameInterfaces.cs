namespace Bloom.QuavoTra.Gameplay
{
    /// <summary>
    /// A server message that handles itself once deserialized.
    /// </summary>
    public interface IAutoProcessMessage
    {
        void Process();
    }

    /// <summary>
    /// An entity whose fields the server sets (see UpdatableHelper); FinishInit runs after entity_init.
    /// </summary>
    public interface IUpdatableObject
    {
        void FinishInit();
    }

    public interface IEntityConfig
    {
        int ClassID { get; }
    }
}
