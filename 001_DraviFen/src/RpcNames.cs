/*
 * Collects string names for routed RPCs in one place, so senders and handlers use the same
 * identifier. The prefixes differ from group to group. Names match on exact text, so renaming one
 * stops communication with any peer still using the old string.
 */
namespace DraviFen
{
    internal static class RpcNames
    {
        /// <summary>
        /// Account link request and its result reply.
        /// </summary>
        public const string LinkRequest = "DiscordTools_LinkRequest";
        public const string LinkResult = "DiscordTools_LinkResult";
        /// <summary>
        /// Creative inventory request/response pair, plus a separate command zone state message.
        /// </summary>
        public const string CreativeInventoryRequest = "DiscordTools_CreativeInventoryRequest";
        public const string CreativeInventoryResponse = "DiscordTools_CreativeInventoryResponse";
        public const string CreativeCommandZoneState = "DraviFen_CreativeCommandZoneState";
        public const string SiegePortalEnter = "DiscordTools_SiegePortalEnter";
        /// <summary>
        /// Four-step probe: request, forward, reply and acknowledgement.
        /// </summary>
        public const string RpcProbeRequest = "DraviFen_RpcProbe_Request";
        public const string RpcProbeForward = "DraviFen_RpcProbe_Forward";
        public const string RpcProbeReply = "DraviFen_RpcProbe_Reply";
        public const string RpcProbeAck = "DraviFen_RpcProbe_Ack";
        /// <summary>
        /// Token exchange that precedes a trace upload.
        /// </summary>
        public const string RpcTraceUploadTokenRequest = "DraviFen_RpcTraceUploadTokenRequest";
        public const string RpcTraceUploadTokenResponse = "DraviFen_RpcTraceUploadTokenResponse";
        /// <summary>
        /// Set owner and toggle enabled for creature owner wards.
        /// </summary>
        public const string CreatureOwnerWardSetOwner = "DraviFen_CreatureOwnerWard_SetOwner";
        public const string CreatureOwnerWardSetEnabled = "DraviFen_CreatureOwnerWard_SetEnabled";
        /// <summary>
        /// Server chest registration and commands, each a request with a matching response.
        /// </summary>
        public const string ServerChestRegisterRequest = "DraviFen_ServerChest_RegisterRequest";
        public const string ServerChestRegisterResponse = "DraviFen_ServerChest_RegisterResponse";
        public const string ServerChestCommandRequest = "DraviFen_ServerChest_CommandRequest";
        public const string ServerChestCommandResponse = "DraviFen_ServerChest_CommandResponse";
        /// <summary>
        /// Ship password: set, control and storage each pair a request with a grant.
        /// </summary>
        public const string ShipPasswordSetRequest = "DraviFen_ShipPassword_SetRequest";
        public const string ShipPasswordSetGrant = "DraviFen_ShipPassword_SetGrantV2";
        public const string ShipPasswordControlRequest = "DraviFen_ShipPassword_ControlRequest";
        public const string ShipPasswordControlGrant = "DraviFen_ShipPassword_ControlGrantV2";
        public const string ShipPasswordStorageRequest = "DraviFen_ShipPassword_StorageRequest";
        public const string ShipPasswordStorageGrant = "DraviFen_ShipPassword_StorageGrant";
        /// <summary>
        /// Shared replies for ship password operations.
        /// </summary>
        public const string ShipPasswordOwnerResponse = "DraviFen_ShipPassword_OwnerResponse";
        public const string ShipPasswordResponse = "DraviFen_ShipPassword_Response";
        /// <summary>
        /// A lone name with no request or response partner.
        /// </summary>
        public const string MaintenanceNotice = "DraviFen_MaintenanceNotice";
    }
}
