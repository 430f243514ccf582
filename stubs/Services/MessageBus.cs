// Stand-in for the message bus: a published TOut goes over the wire as JSON and is delivered to
// this process's handlers as TIn, the consumer's type of the same message. Nothing is retried.
using MediatR;
using Newtonsoft.Json;

namespace Stubs.Services;

public sealed class MessageBus<TOut, TIn>(IMediator mediator) : INotificationHandler<TOut>
    where TOut : INotification
    where TIn : INotification
{
    public Task Handle(TOut notification, CancellationToken ct) =>
        mediator.Publish(JsonConvert.DeserializeObject<TIn>(JsonConvert.SerializeObject(notification))!, ct);
}
