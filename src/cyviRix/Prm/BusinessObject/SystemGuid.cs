/*
 * Holds fixed uids that code compares against stored type, status and job rows. A value here only
 * matches stored data carrying the same uid. MessageFactory uses the message type uids to pick
 * Message subclasses, and the EPCS Gold status uids drive RelVisitMedicationFactory's query.
 */
using System;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The fixed uids of the product's well-known rows and statuses.
    /// </summary>
    public static class SystemGuid
    {
        public static readonly Guid USERGROUP_CLINICALADMINISTRATORS = new Guid("8861679a-909a-4bf9-97ec-95c70c14c97c");
        public static readonly Guid ListIntegrationPartnerSurescriptseRxServiceUid = new Guid("118422aa-c165-4a2e-8389-e5b7e89636ea");
        public static readonly Guid JobScheduledERxMonitor = new Guid("4719d849-aa1f-42e6-9db0-a83446a03bd9");
        public static readonly Guid JobTimeIntervalMinutes = new Guid("037ab281-4e3a-45b7-9ee0-06e4c2019d84");
        /// <summary>
        /// The three message type uids here are the ones MessageFactory.Instantiate compares
        /// against. A new message subclass needs its uid here and a branch there.
        /// </summary>
        public static readonly Guid EPCSSignatureRightsMessageType = new Guid("01fd1f5f-ffb2-400a-911c-485ee78cd59e");
        public static readonly Guid EPCSSignatureRightsGrantSubType = new Guid("54cd8795-f1e1-4ff0-b0fa-42c111f602ea");
        public static readonly Guid RxRefillRequestMessageType = new Guid("af26f66c-0094-447a-a683-8488ba6e9ff5");
        public static readonly Guid ElectronicRxChangeRequestMessageType = new Guid("d490d352-0857-44d1-b0fc-7231eaa74cef");
        public static readonly Guid PharmacyClearinghouseSureScriptsUid = new Guid("ad1c4c58-2fe8-4dac-a374-6d5630b6e015");
        /// <summary>
        /// The EPCS Gold statuses are numbered 0 to 5 in their names, and
        /// LoadRelVisitMedicationEPCSGold takes only 1 to 4.
        /// </summary>
        public static readonly Guid eRxEPCSGold0SignatureRequiredUid = new Guid("069f430e-966e-4178-8248-8888ed2675b5");
        public static readonly Guid eRxEPCSGold1AwaitUid = new Guid("746c0107-58a6-4bd9-be83-c5ef4a5d7bdc");
        public static readonly Guid eRxEPCSGold2SignedUid = new Guid("61a63fb3-6b0c-4a3c-86f7-21ab9db9d7de");
        public static readonly Guid eRxEPCSGold3QueuedUid = new Guid("75fc99fa-1dfa-44c1-b002-246ff129a630");
        public static readonly Guid eRxEPCSGold4TransmittedUid = new Guid("3ba4f3d0-41b0-428d-9cb8-aa16b4226a3c");
        public static readonly Guid eRxEPCSGold5ErrorUid = new Guid("3d8f57be-e778-4be2-9ce1-e1681780d470");
        /// <summary>
        /// The sent success and failure statuses are separate from the EPCS Gold ones.
        /// </summary>
        public static readonly Guid eRxSentSuccessfulStatusUid = new Guid("dc7cf401-5b90-46c6-a59c-efe03e804ca2");
        public static readonly Guid eRxSentFailureStatusUid = new Guid("e225b373-d6e7-4855-8c7a-acdcc7f33ede");
        public static readonly Guid eRxMessageType_new_rx = new Guid("21adf53d-6894-47ca-822f-76768771c9e8");
        public static readonly Guid TransmissionConfigurationeRxProviderDirectoryUid = new Guid("00761b9b-e523-4237-a1c0-82413150e8dd");
    }
}
