/*
 * Messenger message whose Value is the ComponentBase instance it was constructed with.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.AspNetCore.Components;

namespace LorraTix.Messages.Navigation
{
    public class WindowStartedMessage(ComponentBase value) : ValueChangedMessage<ComponentBase>(value)
    {

    }
}
