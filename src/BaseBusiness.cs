namespace NovelReconManagerBus
{
    /// <summary>
    /// Base of the business classes that AutoRegister constructs: constructing one binds its
    /// MessageKey handlers to their bus messages.
    /// </summary>
    public abstract class BaseBusiness
    {
        protected BaseBusiness()
        {
            NovelBusMessageManager.Singleton.UpdateInvoke(this);
        }
    }
}
