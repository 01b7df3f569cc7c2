/*
 * Defines one-byte frame type codes, numbered from 1, for write, CRC acknowledgement, board ID and
 * chip erase exchanges.
 */
namespace ValdaRo
{
    public enum UARTFrameType : byte
    {
        FR_WRITE_START = 1,
        FR_WRITE_PAGE = 2,
        FR_WRITE_END = 3,
        FR_CRC_ACK = 4,
        FR_CRC_NACK = 5,
        FR_BOARD_ID = 6,
        FR_BOARD_ID_ACK = 7,
        /// <summary>
        /// The RF module codes mirror codes 1 through 7, each offset by seven.
        /// </summary>
        FR_RFMOD_WRITE_START = 8,
        FR_RFMOD_WRITE_PAGE = 9,
        FR_RFMOD_WRITE_END = 10,
        FR_RFMOD_CRC_ACK = 11,
        FR_RFMOD_CRC_NACK = 12,
        FR_RFMOD_BOARD_ID = 13,
        FR_RFMOD_BOARD_ID_ACK = 14,
        FR_MOD_ERASE_CHIP = 15,
        FR_MOD_ERASE_CHIP_ACK = 16,
        FR_MOD_UNACK = 17
    }
}
