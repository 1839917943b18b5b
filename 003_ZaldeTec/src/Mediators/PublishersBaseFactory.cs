/*
 * Creates a new PublisherBase with an empty subscriber list on every call.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Mediators.Interfaces;

namespace ZaldeTec.Mediators;

public sealed class PublishersBaseFactory : IPublisherFactory
{
    public IPublisher CreatePublisher()
    {
        return new PublisherBase();
    }
}
