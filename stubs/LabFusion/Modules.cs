// Stand-in for LabFusion's module SDK (not rebuilt): modules and message handlers register for
// real, and the transport hands what arrives to the handler it names.
namespace LabFusion.SDK.Modules;

public abstract class Module
{
    public abstract string Name { get; }
    public abstract string Author { get; }
    public abstract Version Version { get; }
    protected virtual void OnModuleRegistered() { }
    internal void Register() => OnModuleRegistered();
}

public abstract class ModuleMessageHandler
{
    protected virtual void OnHandleMessage(Network.ReceivedMessage received) { }
    internal void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
}

public static class ModuleManager
{
    public static void RegisterModule<T>() where T : Module, new() => new T().Register();
}

public static class ModuleMessageManager
{
    private static readonly Dictionary<Type, ModuleMessageHandler> handlers = [];
    public static ModuleMessageHandler? GetHandlerByType(Type type) => handlers.GetValueOrDefault(type);
    public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => handlers[typeof(T)] = new T();
    internal static void Deliver(byte sender, string handlerType, byte[] bytes) =>
        handlers.FirstOrDefault(pair => pair.Key.FullName == handlerType).Value?.Handle(new(sender, bytes));
}
