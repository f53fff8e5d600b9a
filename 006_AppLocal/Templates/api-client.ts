// Calls the project's API: POST {VITE_API_URL}/api/{manager}/{method} with a JSON body.
// Pass an AbortSignal to cancel a call that is no longer needed.
const apiUrl = import.meta.env.VITE_API_URL ?? '';

export async function callApi<TResponse>(
  manager: string,
  method: string,
  body: unknown,
  signal?: AbortSignal,
): Promise<TResponse> {
  const response = await fetch(`${apiUrl}/api/${manager}/${method}`, {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify(body ?? {}),
    signal,
  });
  if (!response.ok) {
    throw new Error(`${manager}.${method} failed: ${response.status} ${await response.text()}`);
  }
  return (await response.json()) as TResponse;
}
