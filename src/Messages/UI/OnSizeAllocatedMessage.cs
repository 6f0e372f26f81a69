/*
 * Messenger message whose Value is a SizeAllocatedEventArgs instance.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace LorraTix.Messages.UI
{
    public class OnSizeAllocatedMessage(SizeAllocatedEventArgs value) : ValueChangedMessage<SizeAllocatedEventArgs>(value)
    {

    }
}
