/*
 * An audit log producer and its interface, both without members.
 */
namespace Oblatix.ManicTime.Server.Logging.Audit;

public interface IAuditLogProducer;

public class AuditLogProducer : IAuditLogProducer;
