/*
 * Messenger message that forwards the router's LocationChangedEventArgs as its Value to
 * recipients.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.AspNetCore.Components.Routing;

namespace LorraTix.Messages.Navigation
{
    public class LocationChangedMessage(LocationChangedEventArgs value) : ValueChangedMessage<LocationChangedEventArgs>(value)
    {

    }
}
