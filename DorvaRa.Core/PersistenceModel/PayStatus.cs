/*
 * Defines the payment enums. PayStatus packs several independent sub-states into one int, each in
 * its own hex nibble and read out through that nibble's mask.
 */
namespace DorvaRa.Core.PersistenceModel
{
    public enum PaymentStatus
    {
        New = 0,
        External = 1,
        Transfered = 2
    }

    public enum PayType
    {
        TMCell = 1,  
        MTS = 3
    }

    public enum PayStatus
    {
        ptsWriteNew = 0x0000,

        /// <summary>
        /// The low nibble holds a CTT sub-state as a value from 1 to 6, not as bit flags, so
        /// compare (status &amp; ptsCTTMask) against a member.
        /// </summary>
        ptsCTTMask = 0x000F,
        ptsCTTConfirmed = 0x0001,
        ptsCTTPostponed = 0x0002,
        ptsCTTPostCnfrmStrt = 0x0003,
        ptsCTTPostCnfrmFin = 0x0004,
        ptsCTTBlackListResOk = 0x0005,
        ptsCTTBlackListResErr = 0x0006,

        /// <summary>
        /// The second nibble holds the PSC sub-state the same way; for example 0x0023 &amp;
        /// ptsPSCMask gives 0x0020, which is ptsPSCPostponed.
        /// </summary>
        ptsPSCMask = 0x00F0,
        ptsPSCConfirmed = 0x0010,
        ptsPSCPostponed = 0x0020,
        ptsPSCPostCnfrmStrt = 0x0030,
        ptsPSCPostCnfrmFin = 0x0040,
        ptsPSCBlackListResOk = 0x0050,
        ptsPSCBlackListResErr = 0x0060,

        /// <summary>
        /// Same value as ptsPSCMask, so it also selects the second nibble.
        /// </summary>
        ptsMaskAnswered = ptsPSCMask,

        ptsPayRepeatMask = 0x0F00,
        ptsPayRepeatFromDeposit = 0x0100,

        ptsPayFromExtAppMask = 0xF000,
        ptsPayFromDorvaraClient = 0x1000,

        /// <summary>
        /// The fifth nibble holds the write state; ptsArhived (0x30000) equals ptsWriteReq |
        /// ptsSended, so a bit test for ptsSended also matches archived.
        /// </summary>
        ptsMaskState = 0xF0000,
        ptsWriteReq = 0x10000,
        ptsSended = 0x20000,
        ptsArhived = 0x30000,

        /// <summary>
        /// Lies above every mask, so it can be OR-ed onto any status without disturbing the
        /// nibbles.
        /// </summary>
        ptsErr = 0x100000
    };

}
