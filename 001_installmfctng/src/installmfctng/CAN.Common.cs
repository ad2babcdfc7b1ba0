using System;

namespace installmfctng
{
    public static class CAN_CONSTS
    {
            /// <summary>
            /// CAN_CH0 and CAN_CH1 are indexes 0 and 1, and CAN_NONE sits at the top of the byte
            /// range so it cannot collide with a channel index.
            /// </summary>
            public const byte CAN_CH0		= 0;	// Support for CAN Channel 0
            public const byte CAN_CH1		= 1;	// Support for CAN Channel 1
            public const byte CAN_NONE	= 255;	// Indicates no CAN Channels available

            // CAN_STS - A collection of status codes (Support Flags) reported by RavenCan_GetStatus()
            public const ushort CAN_STS_NORMAL	= 1;
            /// <summary>
            /// Each status code is its own bit, so several can be reported at once and tested with
            /// a mask, e.g. 8 | 32 = 40.
            /// </summary>
            public const ushort CAN_STS_RESET	= 2;
            public const ushort CAN_STS_WARNING	= 4;
            public const ushort CAN_STS_BUS_OFF	= 8;
            public const ushort CAN_STS_SLEEPING= 16;
            public const ushort CAN_STS_OVERRUN	= 32;
            public const ushort CAN_STS_TX_OK	= 64;
            public const ushort CAN_STS_HWERROR= 128;
            public const ushort CAN_STS_QERROR	= 256;

            // CAN_FF - A Support Flag for the frame format (Receive or Transmit)
            public const byte CAN_FF_EXTENDED	= 128; // Select Extended Frame Format (Source and Target addressing - 29-Bit)
            /// <summary>
            /// Frame format flags are single bits, 0x80 and 0x40, so a format can be combined with
            /// other flags in one byte.
            /// </summary>
            public const byte CAN_FF_STANDARD	= 64;  // Select Standard Frame Format (Source only addressing - 11-Bit)

            public const int MAX_STANDARD_FRAME_MESSAGE_ID = 0x000007FF;
            /// <summary>
            /// 0x1FFFFFFF is the largest 29-bit value, the extended-frame identifier width.
            /// </summary>
            public const int MAX_EXTENDED_FRAME_MESSAGE_ID = 0x1FFFFFFF;
            
            // DLL CONSTANTS THAT ARE USED FOR CANBUS COMMUNICTAIONS
            public const int CD_SCBP_RavenCanStandard 		 	 = 25;
            public const int CD_SCBP_RavenCAN 			 	 = 32;
            public const int CD_SCBP_RavenCanStandardNoAck	 	 = 33;
            public const int CD_SCBP_RavenCanNoAck			 	 = 34;
     }
}
