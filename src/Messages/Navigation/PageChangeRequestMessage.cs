/*
 * Messenger message whose Value is the string it was constructed with.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace LorraTix.Messages.Navigation
{
    public class PageChangeRequestMessage(string value) : ValueChangedMessage<string>(value)
    {

    }
}
