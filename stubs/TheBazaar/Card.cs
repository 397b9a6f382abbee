// 《The Bazaar》卡牌模型的替身（stand-in）：只有插件读取的成员。
using System.Collections.Generic;
using TheBazaar;

namespace BazaarGameClient.Domain.Models.Cards;

public sealed record Card(string InstanceId, string TemplateId, ECombatantId Owner, EInventorySection Section, int LeftSocketId,
    string Tier, string Size, CardTemplate Template, List<string> Tags, Dictionary<string, int> Attributes, string? Enchantment = null);

public sealed record CardTemplate(string InternalName);
