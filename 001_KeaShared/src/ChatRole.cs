namespace Kea.Shared
{
    public enum ChatRole
    {
        User,       // The Kea user as requestor
        Assistant,  // The LLM as their agent
        System,     // A system prompt from the Kea client
        LocalSystem // A local message display only instead of system (e.g. "Genrating..." + animation)
    }
}
