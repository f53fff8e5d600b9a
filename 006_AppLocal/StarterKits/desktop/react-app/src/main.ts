const apiUrl = import.meta.env.VITE_API_URL ?? '';
const root = document.querySelector<HTMLDivElement>('#app')!;
root.textContent = 'Loading...';
fetch(`${apiUrl}/api/health`)
  .then((r) => r.json())
  .then((health: { status: string }) => { root.textContent = `API: ${health.status}`; })
  .catch(() => { root.textContent = 'API unreachable'; });
