/*
 * Messenger message whose Value is a single string set at construction.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;


namespace LorraTix.Messages.Inspection
{
    public class SimpleDeviceChangedMessage(string value) : ValueChangedMessage<string>(value)
    {

    }
}
