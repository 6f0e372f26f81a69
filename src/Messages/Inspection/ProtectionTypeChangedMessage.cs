/*
 * Messenger message whose Value is the list of protection type strings.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace LorraTix.Messages.Inspection
{
    public class ProtectionTypeChangedMessage(List<string> protectionTypes) : ValueChangedMessage<List<string>>(protectionTypes)
    {

    }
}
