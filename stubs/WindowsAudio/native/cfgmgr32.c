/* Stand-in for Windows' cfgmgr32.dll, built only off Windows. It holds no logic: each call is
 * forwarded to a callback that the NAudio.Wasapi stand-in assembly registers when it loads. */
#include <stdint.h>

#define CR_FAILURE 0x13

typedef uint32_t (*locate_fn)(uint32_t *node, const uint16_t *id, uint32_t flags);
typedef uint32_t (*parent_fn)(uint32_t *parent, uint32_t node, uint32_t flags);
typedef uint32_t (*property_fn)(uint32_t node, uint32_t property, uint32_t *type, uint8_t *buffer,
                                uint32_t *length, uint32_t flags);

static locate_fn s_locate;
static parent_fn s_parent;
static property_fn s_property;

void StandIn_Register(locate_fn locate, parent_fn parent, property_fn property) {
  s_locate = locate;
  s_parent = parent;
  s_property = property;
}

uint32_t CM_Locate_DevNodeW(uint32_t *node, const uint16_t *id, uint32_t flags) {
  return s_locate ? s_locate(node, id, flags) : CR_FAILURE;
}

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t node, uint32_t flags) {
  return s_parent ? s_parent(parent, node, flags) : CR_FAILURE;
}

uint32_t CM_Get_DevNode_Registry_PropertyW(uint32_t node, uint32_t property, uint32_t *type,
                                           uint8_t *buffer, uint32_t *length, uint32_t flags) {
  return s_property ? s_property(node, property, type, buffer, length, flags) : CR_FAILURE;
}
