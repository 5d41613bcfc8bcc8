/*
 * Encodes draft colour groups as a five-bit mask with one bit per colour, W U B R G from high bit
 * to low, so each multicolour value is the bitwise OR of its single colours, for example WU = W |
 * U = 0b11000. DraftRatingManager uses the names as text in API colour parameters and cache keys,
 * and NONE means no colour filter.
 */
using BepInEx.Configuration;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MtgaMod.Model
{
    /// <summary>
    /// DraftColorEnum
    /// </summary>
    internal enum DraftDeckColorEnum : byte
    {
        NONE =  0b00000,
        W    =  0b10000,
        U    =  0b01000,
        B    =  0b00100,
        R    =  0b00010,
        G    =  0b00001,
        WU   =  0b11000,
        WB   =  0b10100,
        WR   =  0b10010,
        WG   =  0b10001,
        UB   =  0b01100,
        UR   =  0b01010,
        UG   =  0b01001,
        BR   =  0b00110,
        BG   =  0b00101,
        RG   =  0b00011,
        WUB  =  0b11100,
        WUR  =  0b11010,
        WUG  =  0b11001,
        WBR  =  0b10110,
        WBG  =  0b10101,
        WRG  =  0b10011,
        UBR  =  0b01110,
        UBG  =  0b01101,
        URG  =  0b01011,
        BRG  =  0b00111,
        WUBR =  0b11110,
        WUBG =  0b11101,
        WURG =  0b11011,
        WBRG =  0b10111,
        UBRG =  0b01111,
        WUBRG=  0b11111
    }
}
