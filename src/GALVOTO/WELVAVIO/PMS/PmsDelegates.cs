/*
 * Delegate signatures for enqueuing a Command and delivering a received EnhancedPmsMessage, each
 * with its sender.
 */
using GALVOTO.WELVAVIO.Utilities;
using GALVOTO.WELVAVIO.PMS;

namespace GALVOTO.WELVAVIO.PMS
{
    public delegate void EnqueueDelegate(object sender, Command cmd);
    public delegate void PmsRecvDelegate(object sender, EnhancedPmsMessage msg);
    
}
