/* Stand-in for Windows' user32.dll, built only off Windows. It holds no logic: each call is
 * forwarded to a callback that the NAudio.Wasapi stand-in assembly registers when it loads. */
#include <stdint.h>

typedef int16_t (*key_state_fn)(int32_t virtual_key);
typedef uint32_t (*send_input_fn)(uint32_t count, const void *inputs, int32_t size);
typedef uint32_t (*map_key_fn)(uint32_t code, uint32_t map_type);

static key_state_fn s_key_state;
static send_input_fn s_send_input;
static map_key_fn s_map_key;

void StandIn_Register(key_state_fn key_state, send_input_fn send_input, map_key_fn map_key) {
  s_key_state = key_state;
  s_send_input = send_input;
  s_map_key = map_key;
}

int16_t GetAsyncKeyState(int32_t virtual_key) {
  return s_key_state ? s_key_state(virtual_key) : 0;
}

uint32_t SendInput(uint32_t count, const void *inputs, int32_t size) {
  return s_send_input ? s_send_input(count, inputs, size) : 0;
}

uint32_t MapVirtualKeyW(uint32_t code, uint32_t map_type) {
  return s_map_key ? s_map_key(code, map_type) : 0;
}
