/*
 * Polls an Amazon SQS queue in a loop and hands each decoded message to the registered processors
 * until one accepts it. Start creates the thread and the cancellation source that Stop later
 * signals, and _runLoop is the shared flag that ends both the poll loop and every retry loop. Each
 * batch of up to 10 messages is handled one at a time. Accepted messages are deleted, undecodable
 * or throwing ones are made visible again at once, and declined ones are left for SQS to
 * redeliver.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using Galroza.Data;
using Galroza.Services.DataSync.Exceptions;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Newtonsoft.Json;
using Prism.Mvvm;
using static System.Math;

namespace Galroza.Services.DataSync.Queue
{
    public class MessageQueue : BindableBase, IMessageQueue
    {
        private readonly SessionWrapper _sessionWrapper;
        private readonly AmazonSQSClient _sqsClient;
        private readonly string _queueUrl;
        private bool _runLoop;
        private CancellationTokenSource _cancelTokenSource;
        private Thread _thread;
        private readonly List<IMessageProcessor> _processors;
        private bool _started;

        public MessageQueue(MessageQueueConfig config, SessionWrapper sessionWrapper)
        {
            _sessionWrapper = sessionWrapper;
            _processors = new List<IMessageProcessor>();
            _queueUrl = config.QueueUrl;

            var credentials = new BasicAWSCredentials(config.AccessKey, config.SecretKey);

            _sqsClient = new AmazonSQSClient(credentials, new AmazonSQSConfig {ServiceURL = config.QueueUrl});
        }

        public void Start()
        {
            // Repeated calls while running are ignored. Once Stop resets _started, a new thread
            // and cancellation source are created.
            if (!_started)
            {
                // MessageLoop is async void, so this thread runs it only until its first
                // incomplete await. Later iterations continue on thread-pool threads.
                _thread = new Thread(MessageLoop);
                _runLoop = true;
                _cancelTokenSource = new CancellationTokenSource();

                _thread.Start();

                _started = true;
            }
        }

        public void AddProcessor(IMessageProcessor processor)
        {
            _processors.Add(processor);
        }

        private async void MessageLoop()
        {
            while (_runLoop)
            {
                await LoopIteration();
            }
        }

        private async Task LoopIteration()
        {
            CloudLogging.Queue.SetStatus(TopLevelCategoryKey.Queue, StatusDetails.Successful("Finished"));
            var response = await WrappedSqsCallAsync(() => 
                                                _sqsClient.ReceiveMessageAsync(
                                                            new ReceiveMessageRequest{ QueueUrl = _queueUrl, MaxNumberOfMessages = 10},
                                                            _cancelTokenSource.Token),
                                                            "Checking for Notifications");

            // The response is null when the wrapped call gave up because Stop cleared _runLoop. An
            // empty batch goes straight to the next poll.
            if (response?.Messages?.Count > 0)
            {
                var processedMessageCount = 0;
                var totalMessages = response.Messages.Count;

                foreach (var message in response.Messages)
                {
                    // Shows how many messages in the batch are done before each one, for example 0
                    // of 3, then 1 of 3, then 2 of 3.
                    CloudLogging.Queue.SetStatus(TopLevelCategoryKey.Queue, StatusDetails.Processing(processedMessageCount, totalMessages));

                    await DecodeAndProcessMessage(message);

                    processedMessageCount++;
                }
            }
        }

        private async Task DecodeAndProcessMessage(Amazon.SQS.Model.Message message)
        {
            try
            {
                var localMessage = message;

                // A body of JSON null yields a null object and takes the else branch. Malformed
                // JSON throws into the catch.
                var messageObject = JsonConvert.DeserializeObject<Message>(localMessage.Body);

                if (messageObject != null)
                {
                    var messageProcessed = await ProcessMessage(messageObject);

                    // A message that no processor accepted is neither deleted nor reset, so it
                    // comes back only after its visibility timeout.
                    if (messageProcessed)
                    {
                        await WrappedSqsCallAsync(() =>
                                                _sqsClient.DeleteMessageAsync(
                                                    new DeleteMessageRequest { QueueUrl = _queueUrl, ReceiptHandle = localMessage.ReceiptHandle },
                                                    _cancelTokenSource.Token),
                                                    "Clearing a successfully handled notification");                       
                    }
                }
                else
                {
                    await WrappedSqsCallAsync(() =>
                                            _sqsClient
                                                .ChangeMessageVisibilityAsync(
                                                new ChangeMessageVisibilityRequest {QueueUrl = _queueUrl, ReceiptHandle = localMessage.ReceiptHandle, VisibilityTimeout = 0}, 
                                                _cancelTokenSource.Token),
                                                "Making a un-processable notification visible again");
                }
            }
            catch (Exception e)
            {
                CloudLogging.Queue.SetStatus(TopLevelCategoryKey.Queue, StatusDetails.Failed(e));

                var localMessage = message;

                // Uses a fresh, never-cancelled token instead of the loop's cancellation source.
                await WrappedSqsCallAsync(() =>
                                        _sqsClient
                                            .ChangeMessageVisibilityAsync(
                                            new ChangeMessageVisibilityRequest { QueueUrl = _queueUrl, ReceiptHandle = localMessage.ReceiptHandle, VisibilityTimeout = 0 },
                                            new CancellationToken()),
                                           "Making a un-processable notification visible again");
            }
        }

        private async Task<bool> ProcessMessage(Message message)
        {
            foreach (var processor in _processors)
            {
                // Session-bound processors get their DAO factory inside RunInSessionAsync, just
                // before processing, so the factory belongs to that session.
                var opened = processor as IWrapInSession;
                var result = false;

                if (opened != null)
                {
                    result = await _sessionWrapper.RunInSessionAsync(f =>
                    {
                        opened.SetDaoFactory(f);
                        return processor.ProcessMessage(message);
                    });
                }
                else
                {
                    result = await processor.ProcessMessage(message);
                }

                // The first processor that returns true ends the search, and later processors
                // never see the message.
                if (result)
                {
                    return true;
                }
            }

            CloudLogging.Queue.SetStatus(TopLevelCategoryKey.Queue, StatusDetails.Failed(new Exception("Couldn't process a " + message.Type + " message")));
            
            // Every unclaimed message pauses the whole loop for 20 seconds, because the caller
            // awaits this before moving to the next message.
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(continueOnCapturedContext: false);            
            return false;
        }

        private async Task<TResult> WrappedSqsCallAsync<TResult>(Func<Task<TResult>> callToMake, string actionName)
        {
            // Retries until a call succeeds or Stop runs. Each wait is 1.5 times the last, capped
            // at 10 s: 1, 1.5, 2.25, 3.375, 5.06, 7.59, then 10.
            var waitSeconds = 1.0;

            while (_runLoop)
            {
                try
                {
                    return await callToMake();
                }
                catch (Exception e)
                {
                    CloudLogging.Queue.SetStatus(TopLevelCategoryKey.Queue, StatusDetails.Failed(new Exception($"Connectivity issue with Cloud Notifications: {actionName}.  Trying again in {waitSeconds} seconds", e)));

                    // This delay takes no cancellation token, so after Stop the loop can take up
                    // to one full wait to end.
                    await Task.Delay(TimeSpan.FromSeconds(waitSeconds));

                    waitSeconds = Min(waitSeconds * 1.5, 10.0);
                }
            }

            // Reached only when _runLoop is false, and default here is null for the SQS response
            // types used.
            return default;
        }

        public void Stop()
        {
            _runLoop = false;
            // Start must have run first, because only Start creates _cancelTokenSource. Cancelling
            // makes in-flight SQS calls throw into the retry loop, which then exits because the
            // flag is cleared.
            _cancelTokenSource.Cancel();
            _started = false;
        }
    }
}
