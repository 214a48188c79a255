/*
 * Bundles an array of leave types with approval and content-editor flags as one immutable record.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave;

#nullable enable
public record LeaveViewModelAdmin(LeaveType[] Types, bool IsApprovalRequired, bool ContentEditorExists);
