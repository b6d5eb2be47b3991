/*
 * Prism event with no payload that signals a waiver was accepted.
 */
using Prism.Events;

namespace Galroza.Events;

public class WaiverAccepted : PubSubEvent;
