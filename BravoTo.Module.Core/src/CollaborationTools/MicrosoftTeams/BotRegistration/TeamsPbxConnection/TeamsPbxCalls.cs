/*
 * Keeps a thread-safe map from PBX client ids to Teams call info and tells listeners about
 * changes. CallUpdated fires after every successful add or replace. CallRemoved carries the end
 * reason and fires only when a removal actually takes an entry out. Lookups work by client id
 * directly, or by Teams call id through a scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BravoTo.Module.Core.Models;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection
{
	public class TeamsPbxCalls
	{
		public event EventHandler<(Guid pbxClientId, TeamsCallInfo callInfo)> CallUpdated;
		public event EventHandler<(Guid pbxClientId, TeamsCallInfo callInfo, CallEndedReason reason)> CallRemoved;
		private readonly ConcurrentDictionary<Guid, TeamsCallInfo> _calls;

		public TeamsPbxCalls()
		{
			_calls = new ConcurrentDictionary<Guid, TeamsCallInfo>();
		}

		public bool TryGetCallInfo(Guid pbxClientId, out TeamsCallInfo callInfo)
		{
			return _calls.TryGetValue(pbxClientId, out callInfo);
		}

		public bool TryGetPbxClientId(string teamsCallId, out Guid pbxClientId)
		{
			pbxClientId = Guid.Empty;
			// Scans every entry; if several share the Teams call id, the first one enumerated
			// wins.
			var list = _calls.Where(c => c.Value.CallId.Equals(teamsCallId)).Select(c => c.Key);
			if (list.Any())
				pbxClientId = list.First();
			return pbxClientId != Guid.Empty;
		}

		public IEnumerable<Guid> GetPbxClientIds()
		{
			return _calls.Keys;
		}
		
		public bool TryAddOrUpdateCall(Guid pbxClientId, TeamsCallInfo callInfo)
		{
			bool ret = false;
			// If another thread adds the key between this check and TryAdd, false is returned and
			// no event fires.
			if (_calls.ContainsKey(pbxClientId))
			{
				_calls[pbxClientId] = callInfo;
				ret = true;
			}
			else
			{
				if (_calls.TryAdd(pbxClientId, callInfo))
				{
					ret = true;
				}
			}
			
			if(ret)
				CallUpdated?.Invoke(this, (pbxClientId, callInfo));
			return ret;
		}

		public bool TryRemoveCall(Guid pbxClientId, CallEndedReason reason, out TeamsCallInfo callInfo)
		{
			if (_calls.TryRemove(pbxClientId,out callInfo))
			{
				CallRemoved?.Invoke(this, (pbxClientId, callInfo, reason));
				return true;
			}

			return false;
		}
	}
}
