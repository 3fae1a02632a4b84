namespace NortaRo
{
    /// <summary>
    /// The outcome of an activation, as the activator and the host name it. ok (also named
    /// ACTIVATION_OK) is 0, the errorCode the licence server sends for success; the server's other
    /// error codes are the members from key_invalid on, in order from 1. The members from
    /// ACTIVATION_FAILURE on are the activator's own outcomes.
    /// </summary>
    public enum activationStatus
    {
        ok = 0,
        ACTIVATION_OK = ok,
        key_invalid = 1,
        key_blocked = 2,
        key_expired = 3,
        key_upgrade_required = 4,
        key_wrong_app = 5,
        number_exceeded = 6,
        already_bound = 7,
        request_date_limit = 8,
        online_pc_hw_id_not_match = 9,
        license_key_not_found = 10,
        too_many_activations = 11,
        subscription_expired = 12,
        subscription_expired2 = 13,
        wrongPriceByte = 14,
        wrongSegment = 15,
        invMaxNumber = 16,
        activationStatus_invalidKey = 17,
        activationStatus_licenseIsNotValidError = 18,
        activationStatus_activationCodeLimitError = 19,
        activationStatus_activationCodeDeviceLimitError = 20,

        ACTIVATION_FAILURE = 100,
        NOT_ACTIVATED = 101,
        BAD_PARAMS = 102,
        NO_ERROR_CODE = 103,
        online_error = 104,
        online_connection_error = 105,
        reactivation_soon = 106,
        reactivation_soon_xray = 107,
        subscription_soon = 108,
        subscription_offline = 109
    }
}
