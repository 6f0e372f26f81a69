/*
 * Messenger message whose Value is the Checksheet it was constructed with.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Messages
{
    public class LoadChecksheetRequestMessage(Checksheet value) : ValueChangedMessage<Checksheet>(value)
    {

    }
}
