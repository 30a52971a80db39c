/*
 * Processes incoming data objects for a single header id. Handle screens each object through
 * timestamp, reference and operation checks, and lets a few special cases consume it: license
 * relay, echo, and key exchange. Everything else is routed to target service contexts. Routing
 * picks targets through the dispatcher, narrows them to one priority, and sends directly to ready
 * targets, queues or buffers for the rest, and runs database queries for core targets. Replies go
 * back by mutating the incoming object, queuing it on the sender's context and flushing when that
 * context can receive. Data that is neither a stream nor an internal query is then written to the
 * database under the id drawn during routing.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using NLog;

using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.DataHandler
{
    public class HandleSend : IDataHandler
    {
        /// <summary>
        /// Database helper built in the constructor from the engine's adapter factory; it fills in
        /// references, runs internal queries and saves routed data.
        /// </summary>
        private readonly DatabaseLogic m_DBOperations;
        private readonly DispatchingLogic m_Dispatcher;

        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        private readonly IDataEngine m_Engine;
        private readonly IInfrastructure m_Infrastructure;


        /// <summary>
        /// The constructor dereferences engine.DatabaseAdapter, so the engine and its database
        /// adapter must exist before this handler is built.
        /// </summary>
        public HandleSend(IDataEngine engine, IInfrastructure infrastructure)
        {
            m_Engine = engine;
            m_Infrastructure = infrastructure;
            m_DBOperations = new DatabaseLogic(engine.DatabaseAdapter.GetDatabaseAdapterFactory(), infrastructure);
            m_Dispatcher = new DispatchingLogic();
        }

        /// <summary>
        /// Accepts by header id alone. An object with the right id but the wrong interface is still
        /// accepted and only logged; Handle then logs it as fatal and returns true.
        /// </summary>
        public bool CanHandle(IMilanixBase data)
        {
            bool canHandle = data.Header.Id == HeaderId.Milanix;

            if (canHandle && data is IMilanixData == false)
                m_Logger.Error($"Object header is {data.Header.Id}, but object is not IMilanixData {data}");

            return canHandle;
        }

        /// <summary>
        /// Every path past the two null checks returns true, so the return value does not show
        /// whether the object was routed, stored or dropped. Order matters: the checks that end
        /// processing early run before ComplementReference, and the special cases run before the
        /// type switch and routing.
        /// </summary>
        public bool Handle(IMilanixBase baseData, IContextCollection contexts)
        {
            if (baseData == null)
                throw new ArgumentNullException("baseData", "milanix data object");
            else if (baseData.Context == null)
                throw new ArgumentNullException("baseData", "milanix data object has no context");

            if (baseData is IMilanixData data)
            {
                m_Logger.Debug($"{data.Context} {baseData}, operation={data.Operation}");

                // A true result means the object is a time sync, and it is consumed here.
                if (Validator.VerifyTimeStamp(data))
                {
                    m_Logger.Debug("Is Timesync, no further processing required.");
                    return true;
                }

                if (Validator.ReferenceIsNotValid(data, m_Engine, m_Infrastructure))
                    return true;

                if (Validator.OperationIsNotValid(data, m_Engine, m_Infrastructure))
                    return true;

                // Runs before the relay, echo and routing steps, all of which read data.Reference.
                m_DBOperations.ComplementReference(data);

                if (RelayLicenseFromNgi(data, contexts))
                    return true;
                if (RequestToSendEcho(data))
                    return true;

                // Queries from a context that is not a receiver are dropped here, before any key
                // handling or routing.
                if (data.Operation == Operation.Query && data.Context.IsReceiver == false)
                {
                    m_Logger.Debug($"{data.Context} {baseData}, service is not a receiver, InputQuality={data.Context.InputQuality}, query ignored!");
                    return true;
                }

                // Three service types are answered locally and never routed; locationcsv and any
                // type not listed fall through to routing.
                switch (data.Context.Type)
                {
                    case ServiceType.signaturekeykommandie:
                        HandleLocationTriggerQuery(data);
                        return true;
                    case ServiceType.signaturekey:
                        HandlePrivateKeySeed(data);
                        return true;
                    case ServiceType.encryptionkey:
                        HandlePublicKeyTransmission(data);
                        return true;
                    case ServiceType.locationcsv:
                        break;//Handle as normal data below
                }

                // RouteData sends to the targets first. internalQuery comes back true only for a
                // query that no target had to buffer.
                string receiverDLoc = RouteData(contexts, data, out string receiverDId, out int minPriority, out int id, out bool internalQuery);

                // Stream data and internal queries are delivered but never persisted.
                if(data.Reference.Id == ReferenceId.Stream || internalQuery)
                    return true;

                SaveToDatabase(id, data, receiverDId, receiverDLoc, minPriority, internalQuery);
                return true;
            }
            else
            {
                m_Logger.Fatal($"Called with object not implementing IMilanixData [{baseData.Header.Id}/{baseData.Header.DId}/{baseData.Header.DLoc}]");
                return true;
            }
        }

        /// <summary>
        /// Only acts when the sender's context has one fixed DId/DLoc pair; otherwise it returns
        /// false and Handle carries on. For that pair it returns true (object consumed) in every
        /// case but one. An Update with a DId reference whose payload is blank or not ten
        /// characters returns false, and Handle continues normally. A valid Update upserts a
        /// context keyed service + "/" + sender DLoc: payload ABCDE12345 from DLoc X gives key
        /// ABCDE12345/X.
        /// </summary>
        private bool RelayLicenseFromNgi(IMilanixData data, IContextCollection contexts)
        {
            if (data != null)                
            {
                var context = data.Context;
                if (context != null)
                {
                    if (context.DId == "NETMNEQLIC" && context.DLoc == "NGIE___EQU")
                    {
                        if (data != null && data.Operation == Operation.Update && data.Reference != null && data.Reference.Id == ReferenceId.DId)
                        {
                            string service = data.Data;
                            if (!string.IsNullOrWhiteSpace(service) && service.Length == 10) //Ensure service number is 10 characters
                            {
                                m_Logger.Info("Relaying license from NGI: {service}", service);
                                try
                                {
                                    string myKey = service + "/" + data.Context.DLoc;                                    
                                    bool exists = contexts.Contains(myKey);
                                    // Reuses the existing context for the key, or starts a new
                                    // locationxml context from the transfer factory; exists also
                                    // decides between Insert and Update below.
                                    IServiceContext myCtx = exists ? contexts[myKey] : m_Infrastructure.TransferFactory.GetServiceContextObject(ServiceType.locationxml);

                                    myCtx.State = ServiceState.onlinewithdata;
                                    myCtx.DId = service;
                                    myCtx.DLoc = data.Context.DLoc;
                                    myCtx.DPrio = 9;
                                    myCtx.TimeOfLastLogin = DateTime.Now;
                                    myCtx.TimeOfLastLogout = DateTime.Now;
                                    myCtx.TimeOfLastRecordSent = DateTime.Now;
                                    myCtx.IdOfLastRecordSent = 0;
                                    myCtx.InputQuality = 1;
                                    myCtx.OutputQuality = 1;
                                    myCtx.Description = "Relay";

                                    contexts.Update(myCtx); //To be sure, because then the Internal Query will work

                                    //Save license to database                                    
                                    IDbContextAdapter adapter = m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetContextAdapter();

                                    // Persists with Insert for a new context and Update for one
                                    // already in the collection. Any exception here or above is
                                    // logged, and the method still returns true.
                                    int res = exists ? adapter.Update(myCtx) : adapter.Insert(myCtx);
                                    m_Logger.Debug("{exists}: {res}", exists ? "Update" : "Insert", res);
                                }
                                catch (Exception ex)
                                {
                                    m_Logger.Error("Relaying license: Error processing service data for {service}. Exception: {exception}", service, ex.Message);
                                }
                            }
                            else
                            {
                                m_Logger.Warn("Relaying license: Service data is empty or not exactly 10 characters.");
                                return false;
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the lowest DPrio among the targets, starting from 9, then returns 9 if the
        /// sender's own priority is not above that minimum. Example: targets 3 and 5 with sender 7
        /// give 3; the same targets with sender 3 or 2 give 9; no targets give 9. SendDataToTargets
        /// treats 9 as all targets.
        /// </summary>
        private int GetMinPriority(System.Collections.Generic.IEnumerable<IServiceContext> targets, int senderPriority)
        {
            int ret = 9;
            foreach (IServiceContext ctx in targets)
                if (ret > ctx.DPrio)
                    ret = ctx.DPrio;

            if (senderPriority <= ret)
                ret = 9;

            m_Logger.Debug($"   MinPriority {ret}");
            return ret;
        }

        /// <summary>
        /// Answers only queries with the expected reference, replying with the configured location
        /// trigger. A wrong reference gets a no-result reply for queries; non-query operations with
        /// the right reference are only logged.
        /// </summary>
        private void HandleLocationTriggerQuery(IMilanixData data)
        {
            if (data.Reference.Id != ReferenceId.SignatureKeyKommandieTrigger)
            {
                m_Logger.Warn($"Data has wrong reference {data.Reference.Id}, expected {ReferenceId.SignatureKeyKommandieTrigger} ");

                if (data.Operation == Operation.Query)
                    SendNoQueryResult(data);

                return;
            }

            m_Logger.Info($"Operation={data.Operation}, Reference={data.Reference.Id}");

            if (data.Operation == Operation.Query)
                SendLocationTrigger(data, m_Infrastructure.Settings.LocationTrigger);
        }

        /// <summary>
        /// Does nothing without a stored private key and a non-empty payload. The payload comes
        /// from Data for text and from BlobData decoded as ASCII otherwise. Whether a public key
        /// already exists is checked against isInsert, but a mismatch is only logged; the save is
        /// attempted either way, and SaveM2MPublicKeyIfValid decides whether it is kept.
        /// </summary>
        private void HandleNewPublicKey(IMilanixData data, bool isInsert)
        {
            JalvorioPrivateKeyHandler jalvorioKeyHandler = new JalvorioPrivateKeyHandler(m_Infrastructure);
            string privateKey = jalvorioKeyHandler.GetJalvorioPrivateKeyPem();
            if (!string.IsNullOrEmpty(privateKey))
            {
                if (data.BlobData != null || !string.IsNullOrWhiteSpace(data.Data))
                {
                    M2MPublicKeyHandler m2MPublicKeyHandler = new M2MPublicKeyHandler(m_Infrastructure);
                    string publicKeyToSave = data.DataType == DataType.Text ? data.Data : System.Text.Encoding.ASCII.GetString(data.BlobData);
                    bool publicKeyExists = !string.IsNullOrEmpty(m2MPublicKeyHandler.GetM2MPublicKey(privateKey));

                    if (publicKeyExists && isInsert)
                        m_Logger.Error("Wrong operation, key already exists, can't insert.");
                    if (!publicKeyExists && !isInsert)
                        m_Logger.Error("Wrong operation, no key exists, can't update.");

                    if (publicKeyToSave != null)
                    {
                        bool saved = m2MPublicKeyHandler.SaveM2MPublicKeyIfValid(publicKeyToSave, privateKey);
                        if (!saved)
                        {
                            m_Logger.Error("New M2M public key is not valid and has not been saved!");
                            return;
                        }
                    }
                    else
                        m_Logger.Error("New M2M public key is null or empty and has not been saved!");
                }
            }
        }

        /// <summary>
        /// A Query gets an empty Entry, stamped with the key's modification time, when a private
        /// key is stored, or a no-result Delete otherwise. An Insert is stored only when the
        /// sender's DPrio is 9, the payload is non-empty and no key is stored yet, so a stored key
        /// is never replaced here. Other operations are only logged.
        /// </summary>
        private void HandlePrivateKeySeed(IMilanixData data)
        {
            if (data.Reference.Id != ReferenceId.PrivateKeySeed)
            {
                m_Logger.Warn($"Data has wrong reference {data.Reference.Id}, expected {ReferenceId.PrivateKeySeed} ");

                if (data.Operation == Operation.Query)
                    SendNoQueryResult(data);

                return;
            }

            m_Logger.Info($"Operation={data.Operation}, Reference={data.Reference.Id}, Priority={data.Context.DPrio}");
            
            JalvorioPrivateKeyHandler jalvorioKeyHandler = new JalvorioPrivateKeyHandler(m_Infrastructure);
            if (data.Operation == Operation.Query)
            {
                if (jalvorioKeyHandler.PrivateKeyExists())
                {
                    data.Header.TimeStamp = jalvorioKeyHandler.GetPrivateKeyLastModifiedDate();//Force timeStamp of signature to be of key modified time.
                    SendPrivateKeyExists(data);
                }
                else
                    SendNoQueryResult(data);                
            }
            else if (data.Operation == Operation.Insert && data.Context.DPrio == 9) //Also if insert operation only treat priority 9 because it's from ngi
            {
                if (data.BlobData != null || !string.IsNullOrWhiteSpace(data.Data))
                {
                    if (!jalvorioKeyHandler.PrivateKeyExists())
                    {
                        // Text payloads come from Data; anything else is decoded from BlobData as
                        // ASCII.
                        string privateKeyToStore = data.DataType == DataType.Text ? data.Data : System.Text.Encoding.ASCII.GetString(data.BlobData);
                        if (privateKeyToStore != null)
                            jalvorioKeyHandler.StorePrivateKey(privateKeyToStore);
                        else
                            m_Logger.Error("Private key is null or empty, cannot store!");
                    }
                    else
                        m_Logger.Warn("Key update ignored, key is already assigned!");
                }
                else
                    m_Logger.Warn("Wrong operation or priority, private key ignored!");
            }
            else
                m_Logger.Warn("Wrong operation or priority, private key ignored!");
        }

        /// <summary>
        /// Replies with the stored public key as a text Entry stamped with its modification time.
        /// With no private key or no public key, the reply is a no-result Delete.
        /// </summary>
        private void HandlePublicKeyQuery(IMilanixData data)
        {
            JalvorioPrivateKeyHandler jalvorioKeyHandler = new JalvorioPrivateKeyHandler(m_Infrastructure);
            string privateKey = jalvorioKeyHandler.GetJalvorioPrivateKeyPem();
            if (!string.IsNullOrEmpty(privateKey))
            {
                M2MPublicKeyHandler m2MPublicKeyHandler = new M2MPublicKeyHandler(m_Infrastructure);
                string publicKey = m2MPublicKeyHandler.GetM2MPublicKey(privateKey);
                DateTime pubKeyModified = m2MPublicKeyHandler.GetM2MPublicKeyLastModified();
                if (!string.IsNullOrEmpty(publicKey))
                {
                    data.Header.TimeStamp = pubKeyModified;//Force timeStamp of signature to be of key modified time.
                    SendPublicKey(data, publicKey);
                }
                else
                    SendNoQueryResult(data);
            }
            else
                SendNoQueryResult(data);
        }

        /// <summary>
        /// Queries are answered from the stored key. Update and Insert are accepted only from a
        /// sender with DPrio 0; other operations or priorities are logged and dropped.
        /// </summary>
        private void HandlePublicKeyTransmission(IMilanixData data)
        {
            if(data.Reference.Id != ReferenceId.PublicKey)
            {
                m_Logger.Warn($"Data has wrong reference {data.Reference.Id}, expected {ReferenceId.PublicKey} ");

                if (data.Operation == Operation.Query)
                    SendNoQueryResult(data);

                return;
            }

            m_Logger.Info($"Operation={data.Operation}, Reference={data.Reference.Id}, Priority={data.Context.DPrio}");
                        
            if (data.Operation == Operation.Query)
                HandlePublicKeyQuery(data);
            else if(data.Operation == Operation.Update || data.Operation == Operation.Insert)
            {
                if (data.Context.DPrio == 0)//Only allow public key updates and inserts from MAIN asanet
                    HandleNewPublicKey(data, data.Operation == Operation.Insert);
                else
                    m_Logger.Warn("Wrong operation or priority, public key ignored!");
            }
            else
                m_Logger.Warn("Wrong operation or priority, public key ignored!");
        }

        /// <summary>
        /// Runs the object as a database query and queues every result on the sender's context, or
        /// a no-result reply when there are none. SendDataToTargets calls it once for each core
        /// target it matches.
        /// </summary>
        private void InternalQuery(IMilanixBase baseData)
        {
            if (baseData.Context == null)
                throw new ArgumentNullException("baseData", "milanix data object has nbo context");

            if (baseData is IMilanixData data)
            {
                // Materialised as an array so that Any and Length below work on one fixed result
                // set.
                IDataTransferObject[] results = m_DBOperations.PerformQuery(data).ToArray();
                if (!results.Any())
                {
                    SendNoQueryResult(data);
                    return;
                }

                results.ToList().ForEach(dto => { baseData.Context.SendQueue.Enqueue(dto); });

                m_Logger.Debug($"{data.Context} Returned {results.Length} results for {data.Reference.Id} {data.Reference.Value.Trim()}, CanReceive {data.Context.CanReceive}, {data.Context.SendQueue.Count} item(s) in send queue");
                // Flushes only when the context can receive; otherwise the results stay in its
                // send queue.
                if (data.Context.CanReceive)
                    m_Engine.MilanixAdapter.Send(data.Context);
            }
        }

        /// <summary>
        /// Any Echo reference is consumed (returns true) whatever happens. A reply goes out only
        /// when the sender is a receiver in state onlinewithoutdata, and that reply is the same
        /// object turned into a Delete. An Echo carrying Delete is ignored.
        /// </summary>
        private bool RequestToSendEcho(IMilanixData data)
        {
            if(data.Reference.Id == ReferenceId.Echo)
            {
                if(data.Operation == Operation.Delete)
                    m_Logger.Warn($"{data.Context} Echo received, but operation was delete, echo ignored!");

                else if (data.Context.IsReceiver && data.Context.State == ServiceState.onlinewithoutdata)
                {
                    // Mutates the incoming object so the queued DTO carries Delete.
                    data.Operation = Operation.Delete;
                    data.Context.SendQueue.Enqueue(data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject()));

                    m_Logger.Debug($"{data.Context} Echo received, responding: {data.Context.SendQueue.Count} item(s) in send queue");
                    if (data.Context.CanReceive)
                        m_Engine.MilanixAdapter.Send(data.Context);
                }
                else
                    m_Logger.Warn($"{data.Context} Echo received, but service is not configured as receiver or offline, echo ignored!");

                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds targets through the dispatcher, which also yields the receiver DId and DLoc used
        /// later for saving. The header DLoc is overwritten with the sender's DLoc before sending.
        /// The next engine id is drawn before sending, so each target that receives data records
        /// the same id SaveToDatabase later uses.
        /// </summary>
        private string RouteData(IContextCollection contexts, IMilanixData data, out string receiverDId, out int minPriority, out int id, out bool internalQuery)
        {
            var targets = m_Dispatcher.FindTargets(data, contexts, out string receiverDLoc, out receiverDId).ToArray();
            data.Header.DLoc = data.Context.DLoc;

            minPriority = GetMinPriority(targets, data.Context.DPrio);
            id = m_Engine.GetNextId();

            internalQuery = SendDataToTargets(id, minPriority, data, targets);
            return receiverDLoc;
        }

        /// <summary>
        /// Writes the header row before the data row. A positive id returned from SaveToData causes
        /// a header deletion by that id; zero or less leaves the header in place.
        /// </summary>
        private void SaveToDatabase(int nextId, IMilanixData data, string receiverDId, string receiverDLoc, int minPriority, bool isInternalQuery)
        {
            m_DBOperations.SaveToHeader(nextId, data, receiverDId, receiverDLoc, minPriority, isInternalQuery);

            int blobId = m_DBOperations.SaveToData(nextId, data);
            if (blobId > 0)
                m_DBOperations.DeleteFromHeader(blobId);
        }

        /// <summary>
        /// With priority 9 every target is considered, otherwise only targets whose DPrio equals
        /// it. Core targets record the id and go to onlinewithoutdata, running the query for
        /// queries. Idle, ready targets get the data sent directly. For the rest, streams and
        /// queries are queued and other data marks the target offlinewithdata. The result starts as
        /// whether this is a query and turns false when any target buffers.
        /// </summary>
        private bool SendDataToTargets(int id, int priority, IMilanixData data, System.Collections.Generic.IEnumerable<IServiceContext> targets)
        {
            bool isQuery = data.Operation == Operation.Query;
            bool result = isQuery;

            (priority == 9 ? targets : targets.Where(c => c.DPrio == priority)).ToList().ForEach(c =>
            {
                m_Logger.Debug($"{data.Context} {data.TraceKey} -> Target matching priority {priority}: {c}");

                if (c.Type == ServiceType.core)
                {
                    c.IdOfLastRecordSent = id;
                    c.State = ServiceState.onlinewithoutdata;

                    if (isQuery)
                        InternalQuery(data);
                }
                else if (c != null && c.State == ServiceState.onlinewithoutdata && c.CanReceive && c.SendBlobBuffer == null && c.SendBuffer == null)
                {
                    // A direct send needs the target online without pending data, able to receive,
                    // and with both send buffers empty.
                    c.IdOfLastRecordSent = id;
                    m_Logger.Trace($"{data.Context} {data.TraceKey} -> {c}: ready and online, sending data");
                    m_Engine.MilanixAdapter.Send(c, data);
                }
                else if(data.Reference.Id == ReferenceId.Stream)
                {
                    IDataTransferObject streamDTO = data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                    c.SendQueue.Enqueue(streamDTO);
                    m_Logger.Debug($"{data.Context} {data.TraceKey} -> {c}: live stream data added to send queue");
                }
                else if (isQuery)
                {
                    IDataTransferObject querydto = data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                    c.SendQueue.Enqueue(querydto);
                    m_Logger.Debug($"{data.Context} {data.TraceKey} -> {c}: query added to send queue");
                }
                else
                {
                    // Only the state change records that data is waiting; nothing is queued for
                    // this target.
                    c.State = ServiceState.offlinewithdata;
                    m_Logger.Debug($"{data.Context} {data.TraceKey} -> {c}: on regain, data buffered");
                    result = false;
                }
            });
            // Raised once after all targets are processed, even when the target list is empty.
            m_Infrastructure.OnUpdateServices();
            return result;
        }

        /// <summary>
        /// Turns the incoming query into an Entry reply carrying the given text, queues it on the
        /// sender's context and flushes if that context can receive.
        /// </summary>
        private void SendLocationTrigger(IMilanixData data, string locTrigger)
        {
            data.Operation = Operation.Entry;

            data.Data = locTrigger;
            data.DataType = DataType.Text;
            
            data.Context.SendQueue.Enqueue(data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject()));

            m_Logger.Debug($"{data.Context} Query returned result for {data.Reference.Id} {data.Reference.Value.Trim()}, CanReceive={data.Context.CanReceive}, {data.Context.SendQueue.Count} item(s) in send queue");
            if (data.Context.CanReceive)
                m_Engine.MilanixAdapter.Send(data.Context);
        }

        /// <summary>
        /// Signals no result by sending the same object back with Operation Delete; the object is
        /// mutated in place before conversion.
        /// </summary>
        private void SendNoQueryResult(IMilanixData data)
        {
            data.Operation = Operation.Delete;
            data.Context.SendQueue.Enqueue(data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject()));

            m_Logger.Debug($"{data.Context} No result(s) for {data.Reference.Id} {data.Reference.Value.Trim()}, CanReceive={data.Context.CanReceive}, {data.Context.SendQueue.Count} item(s) in send queue");
            if (data.Context.CanReceive)
                m_Engine.MilanixAdapter.Send(data.Context);
        }

        /// <summary>
        /// Replies with an empty text Entry; the caller has already set the header timestamp to the
        /// key's modification time.
        /// </summary>
        private void SendPrivateKeyExists(IMilanixData data)
        {
            data.Operation = Operation.Entry;

            data.Data = string.Empty; //Blank data to indicate key exists
            data.DataType = DataType.Text;

            data.Context.SendQueue.Enqueue(data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject()));

            m_Logger.Debug($"{data.Context} Result for {data.Reference.Id}, CanReceive {data.Context.CanReceive}, {data.Context.SendQueue.Count} item(s) in send queue");
            if (data.Context.CanReceive)
                m_Engine.MilanixAdapter.Send(data.Context);
        }

        /// <summary>
        /// Same reply pattern as SendLocationTrigger, carrying the public key text;
        /// HandlePublicKeyQuery sets the header timestamp first.
        /// </summary>
        private void SendPublicKey(IMilanixData data, string publicKey)
        {
            data.Operation = Operation.Entry;

            data.Data = publicKey;
            data.DataType = DataType.Text;

            data.Context.SendQueue.Enqueue(data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject()));

            m_Logger.Debug($"{data.Context} Query returned result for {data.Reference.Id}, CanReceive={data.Context.CanReceive}, {data.Context.SendQueue.Count} item(s) in send queue");
            if (data.Context.CanReceive)
                m_Engine.MilanixAdapter.Send(data.Context);
        }
    }
}
