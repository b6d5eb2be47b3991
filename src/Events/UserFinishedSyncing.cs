/*
 * Prism event whose payload is a UserSetupSyncType value.
 */
using Galroza.Internal;
using Prism.Events;

namespace Galroza.Events;

public class UserFinishedSyncing : PubSubEvent<UserSetupSyncType>;
