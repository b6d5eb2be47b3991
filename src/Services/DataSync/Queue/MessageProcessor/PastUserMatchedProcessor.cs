/*
 * Links a local user to a cloud account when a "PastUserMatched" message arrives. The JSON payload
 * supplies the local id, cloud id and match date, and these are written onto the stored user in
 * one transaction. As an IWrapInSession processor, the queue gives it a DAO factory through
 * SetDaoFactory before each call, so _daoFactory is set only once the queue is processing. Update
 * failures are reported through the base class and become false, which leaves the message
 * undeleted.
 */
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Queue.MessageContents;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    public class PastUserMatchedProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private const string MessageType = "PastUserMatched";
        private IDaoFactory _daoFactory;

        public override async Task<bool> ProcessMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType:
                {
                    // Deserialization sits outside the try, so malformed JSON escapes to the queue
                    // instead of being reported here.
                    var messageBody = JsonConvert.DeserializeObject<PastUserMatchedMessage>(message.Value);

                    try
                    {
                        await UpdateData(messageBody);
                        return true;
                    }
                    catch (System.Exception e)
                    {
                        NotifyFailedMessageProcessing(message, e);
                        return false;
                    }
                }
                default:
                    return false;
            }
        }

        private async Task UpdateData(PastUserMatchedMessage messageValue)
        {
            var userDao = _daoFactory.Get<UserDao>();

            await userDao.RunInTransactionAsync((TransactionFlags.Start | TransactionFlags.End), () =>
                    {
                        var localUser = userDao.GetById(messageValue.LocalId);
                        localUser.CloudId = messageValue.UserId;
                        // The date is converted to UTC before it is stored.
                        localUser.OnlineMatchDate = messageValue.MatchDate.ToUniversalTime();
                        userDao.SaveOrUpdate(localUser);
                        return Task.FromResult(true);
                    });
        }
        
        public void SetDaoFactory(IDaoFactory factory)
        {
            _daoFactory = factory;
        }

        protected override string MessageDescription { get; } = "Past User Match";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);
    }
}
